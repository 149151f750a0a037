using System.Globalization;

namespace Protocolo.Core.Utilidades;

/// <summary>
/// Conversión de números y montos a letras con redacción notarial costarricense.
/// Soporta el apócope masculino de los números compuestos (veintiún, treinta y
/// un, veintiún mil...) y la escritura del monto en colones con los céntimos
/// en cifras o en letras.
/// </summary>
public static class NumeroALetras
{
    private static readonly string[] Especiales =
        { "diez", "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve" };

    private static readonly string[] Veintes =
        { "veinte", "veintiuno", "veintidós", "veintitrés", "veinticuatro", "veinticinco",
          "veintiséis", "veintisiete", "veintiocho", "veintinueve" };

    private static readonly string[] Decenas =
        { "", "", "", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa" };

    private static readonly string[] Unidades =
        { "", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve" };

    private static readonly string[] CentenasM =
        { "", "ciento", "doscientos", "trescientos", "cuatrocientos", "quinientos",
          "seiscientos", "setecientos", "ochocientos", "novecientos" };

    private static readonly string[] CentenasF =
        { "", "ciento", "doscientas", "trescientas", "cuatrocientas", "quinientas",
          "seiscientas", "setecientas", "ochocientas", "novecientas" };

    public static string Convertir(long numero, Genero genero = Genero.Masculino, bool apocope = false)
    {
        if (numero < 0) return "menos " + Convertir(-numero, genero, apocope);
        if (numero == 0) return "cero";
        if (numero >= 1_000_000_000_000_000)
            throw new ArgumentOutOfRangeException(nameof(numero), "Número demasiado grande.");

        var partes = new List<string>();
        long bill = numero / 1_000_000_000_000;
        long mill = (numero / 1_000_000) % 1_000_000;
        long resto = numero % 1_000_000;

        if (bill > 0) partes.Add(bill == 1 ? "un billón" : Miles(bill, Genero.Masculino, true) + " billones");
        if (mill > 0) partes.Add(mill == 1 ? "un millón" : Miles(mill, Genero.Masculino, true) + " millones");
        if (resto > 0) partes.Add(Miles(resto, genero, apocope));

        return string.Join(' ', partes);
    }

    /// <summary>Monto de colones: «doscientos cincuenta mil ochocientos treinta
    /// y un colones con treinta y cinco céntimos». Con cifras, como en los
    /// protocolos impresos: «... con 35/100 céntimos».</summary>
    public static string Monto(decimal valor, string monedaSingular = "colón",
        string monedaPlural = "colones", string fraccion = "céntimos", bool fraccionEnLetras = true)
    {
        valor = Math.Round(Math.Abs(valor), 2, MidpointRounding.AwayFromZero);
        long enteros = (long)Math.Truncate(valor);
        int centimos = (int)((valor - enteros) * 100);

        // Los millones exactos llevan «de»: «dos millones de colones».
        string texto = Convertir(enteros, Genero.Masculino, true)
            + (enteros >= 1_000_000 && enteros % 1_000_000 == 0 ? " de " : " ")
            + (enteros == 1 ? monedaSingular : monedaPlural);
        if (centimos > 0)
            texto += " con " + (fraccionEnLetras
                ? Convertir(centimos, Genero.Masculino, true)
                : centimos.ToString("00", CultureInfo.InvariantCulture) + "/100")
                  + " " + fraccion;
        return texto;
    }

    /// <summary>
    /// Interpreta la cifra que el notario escribe en el protocolo (separador de
    /// miles por puntos y decimales con coma) redondeando al céntimo. Devuelve
    /// false si el texto no es un número reconocible.
    /// </summary>
    public static bool IntentarLeer(string texto, out decimal valor)
    {
        valor = 0m;
        if (string.IsNullOrWhiteSpace(texto)) return false;

        var limpio = texto.Trim().Replace(" ", "").Replace("\u00A0", "").Replace("₡", "").Replace("$", "");

        // Detectar el separador decimal por último signo. Tres dígitos tras un
        // separador aislado se leen como miles («200.000», «15,000») — el caso
        // habitual en transacciones, donde un precio nunca lleva 3 decimales.
        int puntos = limpio.Count(c => c == '.');
        int comas = limpio.Count(c => c == ',');
        if (puntos > 0 && comas > 0)
        {
            if (limpio.LastIndexOf(',') > limpio.LastIndexOf('.'))
                limpio = limpio.Replace(".", "").Replace(',', '.');
            else
                limpio = limpio.Replace(",", "");
        }
        else if (puntos > 1)
            limpio = limpio.Replace(".", "");
        else if (comas > 1)
            limpio = limpio.Replace(",", "");
        else if (comas == 1)
            limpio = (limpio.Length - limpio.IndexOf(',') - 1) == 3
                ? limpio.Replace(",", "")
                : limpio.Replace(',', '.');
        else if (puntos == 1 && (limpio.Length - limpio.IndexOf('.') - 1) == 3)
            limpio = limpio.Replace(".", "");

        return decimal.TryParse(limpio,
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out valor);
    }

    private static string Miles(long n, Genero g, bool apocope)
    {
        long mil = n / 1000;
        long cientos = n % 1000;
        var partes = new List<string>();

        if (mil > 0)
            partes.Add(mil == 1
                ? "mil"
                : Cientos((int)mil, g, g == Genero.Masculino) + " mil");

        if (cientos > 0)
            partes.Add(Cientos((int)cientos, g, apocope));

        return string.Join(' ', partes);
    }

    /// <summary>0–999 en el género indicado. «cien» solo para exactamente
    /// cien; con apócope, ciento uno > «ciento un».</summary>
    private static string Cientos(int n, Genero g, bool apocope)
    {
        if (n == 100) return "cien";

        int c = n / 100;
        int r = n % 100;
        var partes = new List<string>();

        if (c > 0)
            partes.Add(g == Genero.Femenino ? CentenasF[c] : CentenasM[c]);

        if (r > 0)
            partes.Add(DecenasTexto(r, g, apocope));

        return string.Join(' ', partes);
    }

    private static string DecenasTexto(int r, Genero g, bool apocope)
    {
        if (r < 10) return Unidad(r, g, apocope);
        if (r < 20) return Especiales[r - 10];
        if (r < 30)
        {
            if (r == 21) return g == Genero.Femenino ? "veintiuna" : (apocope ? "veintiún" : "veintiuno");
            return Veintes[r - 20];
        }

        int d = r / 10;
        int u = r % 10;
        return u == 0 ? Decenas[d] : Decenas[d] + " y " + Unidad(u, g, apocope);
    }

    private static string Unidad(int u, Genero g, bool apocope)
        => u == 1 ? (g == Genero.Femenino ? "una" : (apocope ? "un" : "uno")) : Unidades[u];
}
