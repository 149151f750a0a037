using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Averigua qué driver de impresora está instalado y dónde vive: su
/// versión (la del driver, que es lo que cambia CÓMO se imprime), la
/// versión del archivo principal, la marca y el paquete de instalación.
/// <para>
/// POR QUÉ IMPORTA: el driver de Windows se interpone entre la orden y
/// el papel. Actualizar Windows, instalar un programa del fabricante o
/// un parche puede traer OTRA versión del driver y a partir de ahí el
/// mismo protocolo se imprime distinto (márgenes, escala), sin que el
/// programa haya cambiado nada. Registrar la versión del driver
/// permite comparar: «antes 22.0.14, ahora 26.4.x».
/// </para>
/// </summary>
public static class DriverImpresora
{
    /// <summary>
    /// Datos del driver. <paramref name="driver"/> es el NOMBRE que usa
    /// Windows para el driver (el de la cola de impresión). Se busca en los
    /// entornos x64, x86 (Windows NT x86) y ARM64, tipos 3 y 4, y se
    /// devuelve el primero que aparezca.
    /// </summary>
    public static InfoDriver Leer(string driver)
    {
        // An empty name, including the "" that NombreDriver returns on failure, gives null without
        // touching the registry.
        if (string.IsNullOrEmpty(driver)) return null;
        string sistema = Environment.GetFolderPath(Environment.SpecialFolder.System);
        foreach (var (entorno, carpeta) in new[]
        {
            ("Windows x64", "x64"), ("Windows NT x86", "W32X86"), ("Windows ARM64", "ARM64")
        })
        {
            foreach (string version in new[] { "Version-3", "Version-4" })
            {
                using var k = Registry.LocalMachine.OpenSubKey(
                    $@"SYSTEM\CurrentControlSet\Control\Print\Environments\{entorno}\Drivers\{version}\{driver}");
                if (k == null) continue;
                // Relative file names in the key are resolved against this folder: "3" for
                // Version-3, "4" for Version-4.
                string dir = Path.Combine(sistema, "spool", "drivers", carpeta,
                                           version == "Version-3" ? "3" : "4");
                // An empty name stays empty and an absolute path is kept as it is. Only bare file
                // names get the driver folder prepended.
                string Ruta(string n)
                    => string.IsNullOrEmpty(n) ? "" : Path.IsPathRooted(n) ? n : Path.Combine(dir, n);
                string Valor(string n) => k.GetValue(n)?.ToString() ?? "";
                string dv = k.GetValue("DriverVersion") is long v
                    ? $"{(v >> 48) & 0xFFFF}.{(v >> 32) & 0xFFFF}.{(v >> 16) & 0xFFFF}.{v & 0xFFFF}"
                    : k.GetValue("DriverVersion")?.ToString() ?? "?";
                // Dependent Files is a multi-string value. If it is absent, the list is empty
                // rather than null.
                var archivos = (k.GetValue("Dependent Files") as string[] ?? System.Array.Empty<string>())
                    .Select(Ruta).ToList();
                // The first match wins: x64, then x86, then ARM64, and within each, type 3 before
                // type 4.
                return new InfoDriver(driver, Valor("Manufacturer"), dv, entorno,
                    version.Replace("Version-", "tipo "), dir,
                    Ruta(Valor("Driver")), Ruta(Valor("Configuration File")),
                    Ruta(Valor("Data File")), Ruta(Valor("Help File")),
                    archivos, Valor("InfPath"));
            }
        }
        return null;
    }

    /// <summary>Nombre del driver de una impresora instalada («Printer Driver»).</summary>
    public static string NombreDriver(string impresora)
    {
        // 1) Registro: existe de inmediato, no arranca el subsistema de
        //    impresión.
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + impresora);
            // An empty Printer Driver value falls through to the print subsystem, the same as a
            // missing key.
            if (k?.GetValue("Printer Driver") is string d && d.Length > 0) return d;
        }
        catch { }
        // 2) Subsistema de impresión por si el registro no estuviera.
        try
        {
            using var srv = new System.Printing.LocalPrintServer();
            // Local and connected network queues are both searched, and the printer name is
            // matched case-insensitively.
            using var cola = Protocolo.Impresion.ServicioImpresion.BuscarCola(srv, impresora);
            return cola?.QueueDriver?.Name ?? "";
        }
        catch { return ""; }
    }

    /// <summary>Versión y producto del archivo .dll/.exe (recurso de versión).</summary>
    public static string VersionArchivo(string ruta)
    {
        try
        {
            if (!File.Exists(ruta)) return "";
            var fvi = FileVersionInfo.GetVersionInfo(ruta);
            // «25.3.29.0 (archivo del 29/05/2025)»: la fecha del recurso
            // de versión casi siempre es de cuando lo COMPILARON; la del
            // disco es la de CUÁNDO se instaló, que es la que sirve.
            return string.Join(" · ", new[]
                {
                    fvi.ProductName, fvi.FileVersion,
                    fvi.ProductVersion != fvi.FileVersion ? fvi.ProductVersion : null
                }.Where(x => !string.IsNullOrWhiteSpace(x)))
                + $" (archivo del {File.GetLastWriteTime(ruta):dd/MM/yyyy})";
        }
        catch { return ""; }
    }

    /// <summary>DriverVer del INF: «fecha,versión» como lo declara el fabricante.</summary>
    public static string VersionInf(string inf)
    {
        try
        {
            if (!File.Exists(inf)) return "";
            // The capture stops at the end of the line or at ';', which starts an INF comment.
            var m = Regex.Match(File.ReadAllText(inf),
                @"DriverVer\s*=\s*([^\r\n;]+)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Programas instalados de un fabricante (Xerox, Konica Minolta…),
    /// tomados del registro de «Agregar o quitar programas», por nombre
    /// o por editor.
    /// </summary>
    public static List<(string Nombre, string Version)> SoftwareDe(string fabricante)
    {
        var lista = new List<(string, string)>();
        // The 64-bit view, 32-bit programs under WOW6432Node, and per-user installs. Each hive has
        // its own try, so one that fails does not hide the others.
        foreach (var (raiz, ruta) in new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
        })
        {
            try
            {
                using var baseKey = raiz.OpenSubKey(ruta);
                if (baseKey == null) continue;
                foreach (string sub in baseKey.GetSubKeyNames())
                {
                    using var k = baseKey.OpenSubKey(sub);
                    string nombre = k?.GetValue("DisplayName")?.ToString() ?? "";
                    string editor = k?.GetValue("Publisher")?.ToString() ?? "";
                    // An empty fabricante matches every entry, because Contains("") is always
                    // true.
                    if (nombre.Contains(fabricante, StringComparison.OrdinalIgnoreCase)
                        || editor.Contains(fabricante, StringComparison.OrdinalIgnoreCase))
                        lista.Add((nombre, k?.GetValue("DisplayVersion")?.ToString() ?? "?"));
                }
            }
            catch { }
        }
        // Entries without a DisplayName are dropped. Distinct removes a program that appears in
        // more than one hive with the same name and version.
        return lista.Where(x => x.Item1.Length > 0).Distinct().OrderBy(x => x.Item1).ToList();
    }

    /// <summary>
    /// Carpeta de respaldo de UN driver: «<c>Nombre - vVersión</c>» dentro de
    /// <paramref name="carpetaDriver"/>.
    /// <c>null</c> si no se encuentra el driver de la impresora.
    /// Sirve para saber si los drivers del respaldo están al día.
    /// </summary>
    public static string? CarpetaRespaldo(string impresora, string carpetaDriver)
    {
        InfoDriver? d = Leer(NombreDriver(impresora));
        // Uses the same name formula as Respaldar, so a folder already on disk means this exact
        // driver version was backed up.
        return d is null ? null
            : Path.Combine(carpetaDriver, Limpiar(d.Nombre + " - v" + d.Version));
    }

    /// <summary>
    /// Puerto de la impresora y, si el puerto TCP/IP está guardado en el
    /// registro, su DIRECCIÓN, para reinstalar la impresora en otra
    /// computadora sin adivinar el puerto. <c>null</c> en la dirección si
    /// no hay una guardada en el registro.
    /// </summary>
    public static (string puerto, string? direccion) Puerto(string impresora)
    {
        string puerto = "";
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + impresora);
            puerto = k?.GetValue("Port")?.ToString() ?? "";
        }
        catch { }
        string? direccion = null;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + puerto);
            direccion = k?.GetValue("HostName")?.ToString();
            // HostName is preferred, and IPAddress is used only when HostName is blank.
            if (string.IsNullOrWhiteSpace(direccion)) direccion = k?.GetValue("IPAddress")?.ToString();
        }
        catch { }
        // A blank address is returned as null, so callers only test for null.
        return (puerto, string.IsNullOrWhiteSpace(direccion) ? null : direccion);
    }

    /// <summary>
    /// Respalda, en <paramref name="carpeta"/>, el driver de cada impresora
    /// indicada: el paquete de instalación (la carpeta del INF, lo que
    /// permite reinstalarlo desde «Usar disco…»), los archivos en uso tal
    /// como están instalados y la configuración de la impresora registrada.
    /// Devuelve un resumen por driver.
    /// </summary>
    public static List<string> Respaldar(IEnumerable<string> impresoras, string carpeta)
    {
        var hechos = new List<string>();
        // Blank names are skipped, and names differing only in case are backed up once.
        foreach (string impresora in impresoras.Where(i => !string.IsNullOrWhiteSpace(i))
                                              .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                InfoDriver? d = Leer(NombreDriver(impresora));
                if (d == null) continue;
                // This folder name must stay the same as the one built in CarpetaRespaldo, or that
                // method will point at a folder the backup never creates.
                string dir = Path.Combine(carpeta, Limpiar(d.Nombre + " - v" + d.Version));
                string pkg = Path.Combine(dir, "Paquete de instalación (INF)");
                // The package is copied only the first time for a given name and version. An
                // existing folder is not refreshed, and nothing is copied if the INF file is
                // missing.
                if (!Directory.Exists(pkg) && File.Exists(d.Inf))
                    CopiarCarpeta(Path.GetDirectoryName(d.Inf)!, pkg);
                string enUso = Path.Combine(dir, "Archivos en uso");
                Directory.CreateDirectory(enUso);
                foreach (string a in d.ArchivosEnUso)
                {
                    // Overwrite is on, so a rerun refreshes the copies. A file that fails to copy
                    // is skipped without stopping the others.
                    try { if (File.Exists(a)) File.Copy(a, Path.Combine(enUso, Path.GetFileName(a)), true); }
                    catch { }
                }
                // Configuración de la impresora, tal como está hoy.
                try
                {
                    string reg = Path.Combine(dir, "Configuración de «" + Limpiar(impresora) + "».reg");
                    var psi = new ProcessStartInfo("reg.exe")
                    { CreateNoWindow = true, UseShellExecute = false };
                    psi.ArgumentList.Add("export");
                    // ArgumentList quotes each argument separately, so printer names with spaces
                    // reach reg.exe as a single key path.
                    psi.ArgumentList.Add($@"HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\{impresora}");
                    psi.ArgumentList.Add(reg);
                    psi.ArgumentList.Add("/y");
                    using var p = Process.Start(psi);
                    // Waits at most 10 s. The exit code is not checked, so a missing .reg file
                    // never stops the rest of the backup.
                    p?.WaitForExit(10_000);
                }
                catch { }
                File.WriteAllText(Path.Combine(dir, "LÉAME - cómo reinstalar el driver.txt"),
                    Leame(impresora, d), System.Text.Encoding.UTF8);
                // Only drivers that reach this point are reported. A printer whose driver is not
                // found is left out silently.
                hechos.Add(d.Nombre + " v" + d.Version);
            }
            catch (Exception ex)
            {
                Bitacora.Error("Backup del driver de «" + impresora + "»", ex);
            }
        }
        return hechos;
    }

    /// <summary>
    /// "hh tt" is 12-hour time with the AM/PM designator of the current culture.
    /// </summary>
    private static string Leame(string impresora, InfoDriver d)
        => "Driver respaldado por Nuevo Protocolo el " + DateTime.Now.ToString("dd/MM/yyyy hh:mm tt")
            + " en el equipo «" + Environment.MachineName + "»\r\n\r\n"
            + "Impresora: " + impresora + "\r\nDriver: " + d.Nombre + "\r\nMarca: " + d.Marca
            + "\r\nVersión: " + d.Version + " (" + d.Tipo + ", " + d.Entorno + ")\r\n"
            + "Versión del archivo: " + VersionArchivo(d.Driver) + "\r\n"
            + "INF original: " + d.Inf + "\r\nDriverVer del INF: " + VersionInf(d.Inf) + "\r\n\r\n"
            + "CÓMO REINSTALAR ESTE MISMO DRIVER (para que la impresión no varíe):\r\n"
            + " 1. Panel de control › Dispositivos e impresoras › Agregar una impresora › «La impresora que deseo no está en la lista».\r\n"
            + " 2. Agregar una impresora local › elija el puerto (USB o el de red).\r\n"
            + " 3. «Usar disco…» › Examinar › carpeta «Paquete de instalación (INF)» › elija el archivo .inf › seleccione el modelo.\r\n"
            + "    (Como administrador también sirve:  pnputil /add-driver \"<ruta del .inf>\" /install )\r\n"
            + " 4. Después, en Nuevo Protocolo abra Calibrar y verifique con «Imprimir calibración».\r\n\r\n"
            + "La carpeta «Archivos en uso» tiene las DLL del driver tal como estaban instaladas (solo como referencia).\r\n"
            + "El archivo .reg guarda la configuración de la impresora en ese momento (referencia para soporte técnico).\r\n";

    private static void CopiarCarpeta(string origen, string destino)
    {
        foreach (string f in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
        {
            // Keeps the package's subfolder structure. A failed copy is ignored, so the copied
            // package can be incomplete.
            string dest = Path.Combine(destino, Path.GetRelativePath(origen, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            try { File.Copy(f, dest, true); } catch { }
        }
    }

    private static string Limpiar(string nombre)
    {
        // Each invalid character becomes '_'. For example, "HP 1/2" becomes "HP 1_2".
        foreach (char c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
        return nombre.Trim();
    }
}
