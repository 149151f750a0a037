/*
 * Exercises the records the App writes in a fresh data folder per test: RegistroInstalacion, the
 * print log in Bitacora with the monthly totals in Estadisticas, and the PowerShell script that
 * ComandosRestauracion.Generar builds. Each test calls the static members and then reads back what
 * they stored, so the order of calls is the order of the records checked.
 */
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json;
using Protocolo.App.Infraestructura;
using Protocolo.Core.Dominio;
using Xunit;

namespace Protocolo.App.Tests;

/// The records the App keeps in its data folder: installation, print log and print statistics.
public class RegistrosTests
{
    [Fact]
    public void El_registro_de_instalacion_anota_la_primera_vez_y_cada_version_una_vez()
    {
        Entorno.Nuevo();
        var antes = DateTime.Now;
        // Called twice on purpose: the second call, with the same version, must not add a second
        // entry to Versiones.
        RegistroInstalacion.Registrar();
        RegistroInstalacion.Registrar();

        var d = RegistroInstalacion.Leer()!;
        Assert.InRange(d.PrimeraInstalacion, antes, DateTime.Now);
        Assert.False(d.FechaAproximada);
        Assert.Equal(Environment.MachineName, d.Equipo);
        Assert.Equal(RegistroInstalacion.VersionActual, Assert.Single(d.Versiones).Version);
    }

    [Fact]
    public void Sin_registro_pero_con_base_la_fecha_sale_de_la_base_y_es_aproximada()
    {
        var carpeta = Directory.CreateDirectory(Entorno.Nuevo()).FullName;
        var db = Path.Combine(carpeta, "protocolo.db");
        File.WriteAllText(db, "");
        // A database file but no installation record: Registrar must take the file's creation time
        // as the first installation and flag it as approximate.
        File.SetCreationTime(db, new DateTime(2020, 5, 4));
        RegistroInstalacion.Registrar();

        var d = RegistroInstalacion.Leer()!;
        Assert.True(d.FechaAproximada);
        Assert.Equal(File.GetCreationTime(db), d.PrimeraInstalacion);
    }

    [Fact]
    public void Cada_impresion_queda_en_la_bitacora_y_las_correctas_en_las_estadisticas_del_mes()
    {
        Entorno.Nuevo();
        // As MainWindow.RegistrarImpresion and MedidasWindow record a job.
        Bitacora.Impresion("Escritura N.° 5", "Protocolo", "Protocolo CR", "", 4, true);
        // Bitacora and Estadisticas are separate: logging a print does not count it, and the
        // totals below come only from the Registrar calls.
        Estadisticas.Registrar("Protocolo", 4, 2);
        Bitacora.Impresion("Testimonio N.° 5", "Testimonio", "Testimonio", "Epson", 3, false, "Sin papel");
        Estadisticas.Registrar("Protocolo", 2, 1);
        Estadisticas.Registrar("Testimonio", 3, 2);
        Estadisticas.Registrar("Calibración", 1, 0);

        var log = Bitacora.Impresiones();
        Assert.Equal(["Testimonio N.° 5", "Escritura N.° 5"], log.Select(r => r.Trabajo));
        // Newest entry first, and the empty printer name given to the first job is stored as the
        // label for the Windows default printer.
        Assert.Equal("(predeterminada de Windows)", log[1].Impresora);
        Assert.Equal((false, "Sin papel"), (log[0].Exito, log[0].Error));

        var mes = Assert.Single(Estadisticas.Leer());
        Assert.Equal(DateTime.Now.ToString("yyyy-MM"), mes.Mes);
        // Traced: two Protocolo jobs; faces 4 + 2 = 6 and sheets 2 + 1 = 3; Testimonio adds its 3
        // faces; Calibración only adds one calibration; nothing is interlined, so 0.
        Assert.Equal((2, 3, 6, 3, 0, 1),
            (mes.TrabajosProtocolo, mes.HojasProtocolo, mes.CarasProtocolo, mes.CarasTestimonio, mes.CarasEntrelineado, mes.Calibraciones));
    }

    [Fact]
    public void La_bitacora_descarta_lo_de_mas_de_31_dias_y_salta_las_lineas_danadas()
    {
        var carpeta = Directory.CreateDirectory(Path.Combine(Entorno.Nuevo(), "bitacora")).FullName;
        string Linea(int diasAtras, string trabajo) => JsonSerializer.Serialize(
            new RegistroImpresion(DateTime.Now.AddDays(-diasAtras), trabajo, "Protocolo", "P", "Epson", 1, true, ""));
        File.WriteAllLines(Path.Combine(carpeta, "impresiones.jsonl"),
            [Linea(40, "viejo"), "{ dañada", Linea(30, "reciente")]);
        Bitacora.Impresion("nuevo", "Protocolo", "P", "Epson", 1, true);

        // The 40-day-old line is dropped, the malformed line is skipped without failing the read,
        // the 30-day line is kept, and the new entry comes first.
        Assert.Equal(["nuevo", "reciente"], Bitacora.Impresiones().Select(r => r.Trabajo));
    }

    /// Without WPF the printer blocks cannot run (DriverImpresora.NombreDriver needs
    /// System.Printing), so the profiles here use no printer and Windows has no default one.
    [Fact]
    public void Las_ordenes_de_restauracion_cubren_papel_letras_runtime_y_datos()
    {
        // Widths 215.9 and 216 mm round to the same millimetre and the font names differ only in
        // case, so each must yield one line, not two.
        var protocolo = new PerfilImpresion { Nombre = "Protocolo", Predeterminado = true, PapelAnchoMm = 215.9, FuenteNombre = "Courier New" };
        var otro = new PerfilImpresion { Nombre = "Otro", PapelAnchoMm = 216, FuenteNombre = "courier new" };
        // The apostrophe in the folder name checks that the path is written as a PowerShell
        // single-quoted string with the quote doubled.
        var raiz = Path.Combine(Entorno.Raiz, "O'Neil");
        var s = ComandosRestauracion.Generar([protocolo, otro], "", raiz);

        // With no printer named and no Windows default, the printer section and the
        // SetDefaultPrinter call are left out.
        Assert.DoesNotContain("==== 2.", s);
        Assert.DoesNotContain("SetDefaultPrinter", s);
        // One paper form per size rounded to millimetres, one font check per font.
        Assert.Single(s.Split('\n'), l => l.StartsWith("[NP.Formularios]::Crear(") && l.Contains(" 216, 330)"));
        Assert.Single(s.Split('\n'), l => l.Contains("-like 'Courier*'", StringComparison.OrdinalIgnoreCase));
        // The manual restore takes the newest zip from the Backups folder (quote doubled for PowerShell).
        Assert.Contains($@"Get-ChildItem '{Path.Combine(raiz, "Backups").Replace("'", "''")}\*.zip'", s);
        // The runtime it tells to install is the one the App is built for.
        var marco = typeof(ComandosRestauracion).Assembly.GetCustomAttribute<TargetFrameworkAttribute>()!.FrameworkName;
        // FrameworkName parses the attribute's text and Version.Major takes its major number,
        // which must appear in the runtime package name followed by a space.
        Assert.Contains($"Microsoft.DotNet.DesktopRuntime.{new FrameworkName(marco).Version.Major} ", s);
    }
}
