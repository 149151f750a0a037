/*
 * Spells out dates and times for notarial text: each number goes through NumeroALetras.Convertir,
 * months come from a fixed table, and FechaHora joins Hora and Fecha into one phrase.
 */
namespace Protocolo.Core.Utilidades;

/// <summary>Traducción de fechas y horas a letras según la redacción notarial
/// costarricense: «diecisiete de agosto de dos mil veinticinco»,
/// «las diez horas cuarenta minutos».</summary>
public static class FechaALetras
{
    private static readonly string[] Meses =
    {
        "enero", "febrero", "marzo", "abril", "mayo", "junio",
        "julio", "agosto", "setiembre", "octubre", "noviembre", "diciembre",
    };

    public static string Fecha(DateTime f, bool primero = true)
    {
        // Day 1 reads «primero» unless primero is false.
        var dia = f.Day == 1 && primero ? "primero" : NumeroALetras.Convertir(f.Day, Genero.Masculino);
        return $"{dia} de {Meses[f.Month - 1]} de {NumeroALetras.Convertir(f.Year, Genero.Masculino)}";
    }

    public static string Hora(DateTime f)
    {
        int h = f.Hour, m = f.Minute;
        var hora = h == 1 ? "la una hora" : "las " + NumeroALetras.Convertir(h, Genero.Femenino) + " horas";
        // Hour 0 overrides the general case; hours are feminine, so 21 gives «las veintiuna
        // horas».
        if (h == 0) hora = "las cero horas";
        if (m == 0) return hora;
        // Minutes use apócope: 21 gives «veintiún minutos».
        var min = m == 1 ? "un minuto" : NumeroALetras.Convertir(m, Genero.Masculino, true) + " minutos";
        return hora + " " + min;
    }

    public static string FechaHora(DateTime f)
        => "al ser " + Hora(f) + " del " + Fecha(f);

    public static string NombreMes(int mes) => Meses[mes - 1];
}
