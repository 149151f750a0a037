/*
 * Checks the text utilities: Spanish number, amount and date wording; parsing of amounts as
 * notaries type them; page-range parsing; deed search; tag lists; and template fields. The last
 * test runs RutasApp's migration between its old and new data folders, relying on Entorno having
 * redirected XDG_DATA_HOME to a temporary folder beforehand. All cases are independent except the
 * search tests, which share one deed.
 */
using Protocolo.Core.Dominio;
using Protocolo.Core.Plantillas;
using Protocolo.Core.Utilidades;
using Xunit;

namespace Protocolo.Tests;

public sealed class UtilidadesTests
{
    /// <summary>
    /// Rows trace gender and apocope. 21 is "veintiuno", "veintiún" with apocope, and "veintiuna"
    /// in the feminine. Before "mil" the short form appears without the flag ("treinta y un mil")
    /// and follows gender ("doscientas una mil"). Before "millón"/"millones" it stays masculine.
    /// 100 alone is "cien", but 101 becomes "ciento".
    /// </summary>
    [Theory]
    [InlineData(21, Genero.Masculino, false, "veintiuno")]
    [InlineData(21, Genero.Masculino, true, "veintiún")]
    [InlineData(21, Genero.Femenino, false, "veintiuna")]
    [InlineData(31_000, Genero.Masculino, false, "treinta y un mil")]
    [InlineData(201_000, Genero.Femenino, false, "doscientas una mil")]
    [InlineData(100, Genero.Masculino, false, "cien")]
    [InlineData(101, Genero.Masculino, true, "ciento un")]
    [InlineData(1_000_000, Genero.Masculino, false, "un millón")]
    [InlineData(21_001_000_000, Genero.Masculino, false, "veintiún mil un millones")]
    [InlineData(2_000_000_000_015, Genero.Masculino, false, "dos billones quince")]
    [InlineData(-7, Genero.Masculino, false, "menos siete")]
    [InlineData(0, Genero.Femenino, false, "cero")]
    public void Convertir_NumeroALetras(long n, Genero g, bool apocope, string esperado) =>
        Assert.Equal(esperado, NumeroALetras.Convertir(n, g, apocope));

    /// <summary>
    /// 10^15 is rejected, while 2 × 10^12 above converts.
    /// </summary>
    [Fact]
    public void Convertir_RechazaDesdeMilBillones() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => NumeroALetras.Convertir(1_000_000_000_000_000));

    /// <summary>
    /// The cents are written either in words or as "05/100". 0.999 rounds to one colón with no
    /// cents left to name. Whole millions take "de colones".
    /// </summary>
    [Theory]
    [InlineData("250831.35", true, "doscientos cincuenta mil ochocientos treinta y un colones con treinta y cinco céntimos")]
    [InlineData("21.05", false, "veintiún colones con 05/100 céntimos")]
    [InlineData("0.999", true, "un colón")]
    [InlineData("2000000", true, "dos millones de colones")]
    public void Monto_EnLetras(string valor, bool fraccionEnLetras, string esperado) =>
        Assert.Equal(esperado, NumeroALetras.Monto(decimal.Parse(valor, System.Globalization.CultureInfo.InvariantCulture),
            fraccionEnLetras: fraccionEnLetras));

    /// <summary>
    /// With default arguments, the cents are in words and take apocope ("treinta y un").
    /// </summary>
    [Fact]
    public void Monto_CentimosConApocope() =>
        Assert.Equal("un colón con treinta y un céntimos", NumeroALetras.Monto(1.31m));

    /// <summary>
    /// Both decimal conventions are accepted: a lone separator followed by three digits reads as
    /// thousands ("15,000", "200.000"), otherwise as a decimal point ("1,5", "12.50"). Mixed or
    /// repeated separators resolve as thousands plus decimal. Text that is not a number returns
    /// false.
    /// </summary>
    [Theory]
    [InlineData("₡ 250.831,35", "250831.35")]
    [InlineData("1,234.5", "1234.5")]
    [InlineData("1.234.567", "1234567")]
    [InlineData("15,000", "15000")]
    [InlineData("1,5", "1.5")]
    [InlineData("200.000", "200000")]
    [InlineData("12.50", "12.50")]
    [InlineData("doce", null)]
    public void IntentarLeer_CifraDelNotario(string texto, string? esperado)
    {
        Assert.Equal(esperado is not null, NumeroALetras.IntentarLeer(texto, out var v));
        // The parsed value is compared only when parsing should succeed.
        if (esperado is not null) Assert.Equal(decimal.Parse(esperado, System.Globalization.CultureInfo.InvariantCulture), v);
    }

    [Fact]
    public void FechaALetras_FechasYHoras()
    {
        // Day 1 is "primero" unless primero is false. One o'clock is singular ("la una hora"),
        // hours take the feminine ("veintiuna"), minutes the apocope ("veintiún"), and zero
        // minutes are left out.
        Assert.Equal("al ser las diez horas cuarenta minutos del diecisiete de agosto de dos mil veinticinco",
            FechaALetras.FechaHora(new DateTime(2025, 8, 17, 10, 40, 0)));
        Assert.Equal("primero de setiembre de dos mil veintiuno", FechaALetras.Fecha(new DateTime(2021, 9, 1)));
        Assert.Equal("uno de setiembre de dos mil veintiuno", FechaALetras.Fecha(new DateTime(2021, 9, 1), primero: false));
        Assert.Equal("la una hora un minuto", FechaALetras.Hora(new DateTime(2025, 1, 1, 1, 1, 0)));
        Assert.Equal("las cero horas veintiún minutos", FechaALetras.Hora(new DateTime(2025, 1, 1, 0, 21, 0)));
        Assert.Equal("las veintiuna horas", FechaALetras.Hora(new DateTime(2025, 1, 1, 21, 0, 0)));
    }

    /// <summary>
    /// Commas and semicolons both separate items, a reversed range such as 7-5 is accepted, spaces
    /// around the dash and empty items are ignored, and the result is sorted with duplicates
    /// removed.
    /// </summary>
    [Fact]
    public void RangoPaginas_UneOrdenaYQuitaRepetidas() =>
        Assert.Equal(new[] { 1, 3, 5, 6, 7 }, RangoPaginas.Interpretar(" 3, 1; 7-5,5 - 6,,3", 10));

    /// <summary>
    /// Blank text, a three-part range, a non-number, and a range past the 10-page limit all throw
    /// FormatException.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("1-2-3")]
    [InlineData("2, x")]
    [InlineData("4-11")]
    public void RangoPaginas_RechazaRangoMalo(string texto) =>
        Assert.Throws<FormatException>(() => RangoPaginas.Interpretar(texto, 10));

    /// <summary>
    /// Shared deed for the search cases: its name carries accents and its cédula carries dashes.
    /// </summary>
    private static readonly Escritura Escritura = new()
    {
        Numero = 42, Acto = "Compraventa", Otorgantes = "José Pérez Núñez, cédula 1-0234-0567",
        Texto = "Ante mí, Licda. María, comparecen los señores indicados en la razón.", Etiquetas = "Urgente;Finca",
    };

    /// <summary>
    /// Case and accents are ignored when matching ("JOSE perez"), but the fragment shows the stored
    /// spelling. Digit queries match across the cédula's dashes, while one wrong digit fails.
    /// </summary>
    [Theory]
    [InlineData("", true, "")]
    [InlineData("  JOSE perez ", true, "José Pérez")]
    [InlineData("urgente maria", true, "Urgente")]        // words in different fields: fragment of the first word
    [InlineData("102340567", true, "1-0234-0567")]        // digits tolerate separators
    [InlineData("1 0234 0568", false, "")]
    [InlineData("donación", false, "")]
    public void Busqueda_Coincide(string consulta, bool coincide, string enFragmento)
    {
        Assert.Equal(coincide, Busqueda.Coincide(Escritura, consulta, out var fragmento));
        Assert.Contains(enFragmento, fragmento);
    }

    [Fact]
    public void Busqueda_TextoConEmojiNoRompe() =>
        Assert.True(Busqueda.Coincide(new Escritura { Notas = "firmado 👍 cliente" }, "cliente", out _));

    [Fact]
    public void Etiquetas_SepararUnirYTener()
    {
        // Separar splits on ";" and ",", trims, drops blanks and case-insensitive duplicates,
        // keeping the first spelling. Unir does the same but does not keep input order: "urgente"
        // was given first yet comes after "Finca".
        Assert.Equal(new[] { "Finca", "urgente" }, EtiquetasUtil.Separar(" Finca; urgente, FINCA;; "));
        Assert.Equal("Finca;urgente", EtiquetasUtil.Unir(new[] { "urgente ", "Finca", "finca", " " }));
        // Tiene compares whole tags ignoring case: "Urg" is only a prefix and fails.
        Assert.True(EtiquetasUtil.Tiene("Finca;Urgente", "urgente"));
        Assert.False(EtiquetasUtil.Tiene("Finca;Urgente", "Urg"));
        Assert.Equal(EtiquetasUtil.Colores(" Finca"), EtiquetasUtil.Colores("finca"));
    }

    [Fact]
    public void Plantillas_CamposYRellenarDejaLosQueFaltan()
    {
        // Looks up one built-in template by its display name.
        var plantilla = PlantillasPredeterminadas.Todas().Single(p => p.Nombre == "Razón de vencimiento del tomo").Contenido;

        // Fields are listed in order of first appearance. A missing key and a blank value ("  ")
        // both leave the placeholder in place.
        Assert.Equal(new[] { "NumeroLibro", "FechaVencimiento", "Lugar", "Fecha" }, MotorPlantillas.Campos(plantilla));
        Assert.Equal("Razón: el tomo número 3 de mi protocolo vence el {FechaVencimiento}. San José, {Fecha}.",
            MotorPlantillas.Rellenar(plantilla, new Dictionary<string, string>
                { ["NumeroLibro"] = "3", ["FechaVencimiento"] = "  ", ["Lugar"] = "San José" }));
        // Names may hold accented letters, digits and underscores; a repeated name is listed once,
        // and braces around a space or dash are not fields.
        Assert.Equal(new[] { "Año_1", "B" }, MotorPlantillas.Campos("{Año_1} {B} {Año_1} {no vale} {C-D}"));
    }

    [Fact]
    public void RutasApp_MigrarCopiaLoQueFaltaSinPisarNiBorrar()
    {
        // The only test that touches RutasApp: its folders live under the temporary XDG_DATA_HOME.
        var antigua = Directory.CreateDirectory(RutasApp.CarpetaAntigua).FullName;
        // Proves the old folder resolved under the temporary data folder, not the user's.
        Assert.StartsWith(Entorno.Datos, antigua);
        foreach (var a in new[] { "protocolo.db", "protocolo.db-wal", "licencia.json", "licencia.fecha" })
            File.WriteAllText(Path.Combine(antigua, a), "viejo " + a);

        // First run: the new folder is empty, so all four files are copied.
        RutasApp.MigrarDatosAntiguos();

        Assert.Equal("viejo protocolo.db-wal", File.ReadAllText(Path.Combine(RutasApp.CarpetaDatos, "protocolo.db-wal")));
        // Copied, not moved: the old database stays.
        Assert.True(File.Exists(Path.Combine(antigua, "protocolo.db")));

        // With its own database the new folder takes no database file, and nothing is overwritten.
        foreach (var a in new[] { "protocolo.db-wal", "licencia.fecha" }) File.Delete(Path.Combine(RutasApp.CarpetaDatos, a));
        File.WriteAllText(Path.Combine(RutasApp.CarpetaDatos, "licencia.json"), "nuevo");

        // The new folder now has the database from the first run, so the WAL file is not copied
        // again. The missing licencia.fecha is restored, and the existing licencia.json is kept.
        RutasApp.MigrarDatosAntiguos();

        Assert.False(File.Exists(Path.Combine(RutasApp.CarpetaDatos, "protocolo.db-wal")));
        Assert.True(File.Exists(Path.Combine(RutasApp.CarpetaDatos, "licencia.fecha")));
        Assert.Equal("nuevo", File.ReadAllText(Path.Combine(RutasApp.CarpetaDatos, "licencia.json")));
    }
}
