/*
 * Builds one PowerShell script, as text, that rebuilds this machine's printing setup and
 * application data on another Windows computer. The blocks are numbered in the order they should
 * be pasted: spooler, one driver and one port block per printer, paper forms, default printer,
 * time zone and region, runtime and fonts, data restore, checks, and a calibration reference. The
 * profiles supply the printers, paper sizes, fonts and calibration values. The driver, port, time
 * zone and culture are read from the machine where the script is generated.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Protocolo.Core.Dominio;

namespace Protocolo.App.Infraestructura;

// Genera las órdenes para restaurar todo el sistema (impresión, driver, puerto,
// impresora predeterminada, fecha/hora y datos de la aplicación) en un equipo nuevo.
//
// POR QUÉ órdenes y no una instalación automática silenciosa: instalar el driver y las
// impresoras es instalar SOFTWARE, y Windows exige un certificado de firma de código para
// que no avise ni bloquee. Por eso se usan herramientas que Windows trae de serie:
// pnputil.exe y los comandos de impresión de PowerShell.
public static class ComandosRestauracion
{
    /// <summary>
    /// Returns the whole script. A profile with a blank printer uses predeterminadaWindows instead,
    /// and raiz is the folder that holds the Driver and Backups subfolders. With no profiles, the
    /// per-printer, paper and font blocks come out empty and only the fixed blocks remain.
    /// </summary>
    public static string Generar(IReadOnlyList<PerfilImpresion> perfiles, string predeterminadaWindows, string raiz)
    {
        // Invariant culture keeps a dot as the decimal separator and adds no digit grouping,
        // whatever the region of the generating machine, so the numbers in the script read the
        // same everywhere.
        var ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Every script line goes through this helper. Calling it with no argument writes the blank
        // line that separates blocks.
        void L(string t = "") => sb.AppendLine(t);

        L("################################################################################");
        L("#  NUEVO PROTOCOLO — COMANDOS PARA RESTAURAR EL SISTEMA EN WINDOWS");
        L($"#  Generado el {DateTime.Now:dd/MM/yyyy hh:mm tt} en el equipo «{Environment.MachineName}»");
        L("#");
        L("#  CÓMO USARLO: clic derecho en Inicio › «Terminal (Administrador)» o «Windows PowerShell (Administrador)».");
        L("#  Copie y pegue UN BLOQUE a la vez (cada bloque está separado por una línea de ====).");
        L("#  Las líneas que empiezan con # son explicaciones y PowerShell las ignora.");
        L("#  Orden recomendado: 1 → 2 → 3 → 4 → 5, luego instale Nuevo Protocolo y restaure el backup (paso 8).");
        L("################################################################################");
        L();
        L("# ==== 1. SERVICIO DE IMPRESIÓN DE WINDOWS (Cola de impresión / Spooler) ====");
        L("# Sin este servicio Windows no imprime. Lo deja encendido y en arranque automático.");
        L("Set-Service -Name Spooler -StartupType Automatic");
        L("Start-Service -Name Spooler");
        L("Get-Service -Name Spooler");
        L();

        // Profiles with a blank printer fall back to the Windows default, names that are still
        // blank are dropped, and duplicates are removed ignoring case. For example, "Impresora A",
        // "impresora a" and "" with default "Impresora A" yield a single entry.
        var impresoras = perfiles.Select(p => string.IsNullOrWhiteSpace(p.Impresora) ? predeterminadaWindows : p.Impresora)
            .Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var carpetaDriver = Path.Combine(raiz, "Driver");
        // The counter pairs each printer's driver block 2.n with its port block 3.n.
        var n = 0;
        foreach (var imp in impresoras)
        {
            n++;
            // The driver record may be null, and the script then only points to the manufacturer.
            // The IP may be null, which selects the local-port branch, and the backup folder may
            // be null.
            var driver = DriverImpresora.Leer(DriverImpresora.NombreDriver(imp));
            var (puerto, ip) = DriverImpresora.Puerto(imp);
            var respaldo = DriverImpresora.CarpetaRespaldo(imp, carpetaDriver);
            // When there is no backup folder, inf stays null and the pnputil line gets an empty
            // quoted path that has to be filled in by hand.
            var inf = respaldo == null ? null : Path.Combine(respaldo, "Paquete de instalación (INF)", Path.GetFileName(driver?.Inf ?? "*.inf"));

            L($"# ==== 2.{n} DRIVER DE «{imp}» (el MISMO que se usaba, para que la impresión no varíe) ====");
            if (driver == null)
            {
                L("# No se pudo leer el driver en el equipo original. Instálelo desde la página del fabricante.");
            }
            else
            {
                L($"# Driver: {driver.Nombre} · versión {driver.Version} · marca {driver.Marca}");
                L($"pnputil /add-driver '{Q(inf ?? "")}' /install");
                L($"Add-PrinterDriver -Name '{Q(driver.Nombre)}'");
                L("# Si dice que no encuentra el archivo, busque la carpeta «Driver» dentro de la carpeta de backups y ajuste la ruta.");
            }
            L();
            L($"# ==== 3.{n} PUERTO E IMPRESORA «{imp}» ====");
            // Names starting with two backslashes are shared printers. They are connected with
            // -ConnectionName and need no local port, so this test runs before the IP test.
            if (imp.StartsWith(@"\\", StringComparison.Ordinal))
            {
                L("# Es una impresora compartida por otro equipo de la red:");
                L($"Add-Printer -ConnectionName '{Q(imp)}'");
            }
            else if (ip != null)
            {
                L($"# Impresora de red con IP/nombre {ip} (puerto {puerto}).");
                L($"Add-PrinterPort -Name '{Q(puerto)}' -PrinterHostAddress '{Q(ip)}'");
                L($"Add-Printer -Name '{Q(imp)}' -DriverName '{Q(driver?.Nombre ?? "")}' -PortName '{Q(puerto)}'");
                L("# Si la impresora cambió de IP, ponga la nueva en -PrinterHostAddress (véala en el panel de la impresora).");
            }
            else
            {
                L($"# Puerto original: {puerto}");
                L("# Si es USB o Wi-Fi (WSD/EpsonNet), lo más seguro es conectarla y dejar que Windows la detecte;");
                L("# después confirme que use el driver del paso 2 con este comando:");
                // The filter uses the first word of the driver name, or the printer name when no
                // driver was read. For example, a driver named "Marca Modelo X" gives the pattern
                // '*Marca*'.
                L("Get-Printer | Where-Object Name -like '*" + Q(driver?.Nombre.Split(' ').FirstOrDefault() ?? imp) + "*' | Format-Table Name, DriverName, PortName");
                L("# Si hace falta crearla a mano (puerto USB001 como ejemplo):");
                L($"# Add-Printer -Name '{Q(imp)}' -DriverName '{Q(driver?.Nombre ?? "")}' -PortName 'USB001'");
            }
            L();
        }

        L("# ==== 4. TAMAÑOS DE PAPEL (formularios de Windows para el papel de protocolo y testimonio) ====");
        L("# Crea los tamaños exactos que usan los perfiles. Si ya existen, no pasa nada.");
        // Add-Type compiles the inline C# once into NP.Formularios, so this definition must run
        // before the Crear calls below it.
        L("Add-Type -Namespace NP -Name Formularios -MemberDefinition @'");
        L("  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public struct FORM_INFO_1 {");
        L("    public uint Flags; public string Name; public int Ancho; public int Alto; public int Izq; public int Arr; public int Der; public int Aba; }");
        L("  [DllImport(\"winspool.drv\", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool OpenPrinter(string n, out IntPtr h, IntPtr d);");
        L("  [DllImport(\"winspool.drv\", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool AddForm(IntPtr h, int nivel, ref FORM_INFO_1 f);");
        L("  [DllImport(\"winspool.drv\")] public static extern bool ClosePrinter(IntPtr h);");
        L("  public static string Crear(string nombre, int anchoMm, int altoMm) {");
        L("    IntPtr h; if (!OpenPrinter(null, out h, IntPtr.Zero)) return \"no se pudo abrir el servidor de impresión\";");
        // FORM_INFO_1 sizes are in thousandths of a millimetre, so a 216 mm width becomes 216000.
        // The imageable area is set to the full sheet.
        L("    var f = new FORM_INFO_1 { Flags = 0, Name = nombre, Ancho = anchoMm * 1000, Alto = altoMm * 1000, Izq = 0, Arr = 0, Der = anchoMm * 1000, Aba = altoMm * 1000 };");
        L("    bool ok = AddForm(h, 1, ref f); int e = System.Runtime.InteropServices.Marshal.GetLastWin32Error(); ClosePrinter(h);");
        // The generated helper returns a readable status instead of throwing, so forms that
        // already exist do not stop the block.
        L("    return ok ? \"creado\" : (e == 80 ? \"ya existía\" : \"error \" + e); }");
        // The closing '@ must start at column 0, or PowerShell does not end the here-string.
        L("'@");
        // Sizes are rounded to whole millimetres before duplicates are removed. For example, 215.9
        // × 355.6 and 216 × 356 become a single 216x356 form.
        foreach (var (ancho, alto) in perfiles.Select(p => ((int)Math.Round(p.PapelAnchoMm), (int)Math.Round(p.PapelAltoMm))).Distinct())
        {
            var catalogo = TamanosPapel.Detectar(ancho, alto);
            // A catalog size that is not custom adds the first word of its catalog name. For
            // example, an entry named "Oficio 216 x 330" gives "Nuevo Protocolo Oficio 216x330
            // mm".
            var nom = catalogo == null || catalogo.EsPersonalizado ? $"Nuevo Protocolo {ancho}x{alto} mm"
                : $"Nuevo Protocolo {catalogo.Nombre.Split(' ')[0]} {ancho}x{alto} mm";
            L($"[NP.Formularios]::Crear('{Q(nom)}', {ancho.ToString(ci)}, {alto.ToString(ci)})");
        }
        L();
        L("# ==== 5. IMPRESORA PREDETERMINADA Y PREFERENCIAS ====");
        L("# Evita que Windows cambie solo la impresora predeterminada:");
        L("Set-ItemProperty -Path 'HKCU:\\Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows' -Name LegacyDefaultPrinterMode -Value 1");
        // The first Protocolo profile marked as default supplies the printer. If it is missing or
        // blank, the Windows default is used, and with neither available the whole default-printer
        // block is left out.
        var predProtocolo = perfiles.FirstOrDefault(p => p.Tipo == TipoHoja.Protocolo && p.Predeterminado)?.Impresora;
        if (string.IsNullOrWhiteSpace(predProtocolo)) predProtocolo = predeterminadaWindows;
        if (!string.IsNullOrWhiteSpace(predProtocolo))
        {
            // The name is compared by PowerShell as a single-quoted literal rather than inside a WQL
            // filter, so apostrophes, dollar signs and backslashes (\\srv\imp) need no WQL escape.
            L($"Get-CimInstance -ClassName Win32_Printer | Where-Object Name -eq '{Q(predProtocolo)}' | Invoke-CimMethod -MethodName SetDefaultPrinter");
            L("# Vertical, una cara y a color (Nuevo Protocolo pide escala 100 % y el papel exacto al imprimir):");
            L($"Set-PrintConfiguration -PrinterName '{Q(predProtocolo)}' -DuplexingMode OneSided -Color $true");
            L($"Get-PrintConfiguration -PrinterName '{Q(predProtocolo)}'");
            L("# IMPORTANTE: en Preferencias de impresión de la impresora deje «Reducir/Ampliar» y «Ajustar a página» DESACTIVADOS.");
        }
        L("# Limpiar trabajos atascados en todas las impresoras (si no imprime nada):");
        // SilentlyContinue keeps a printer that cannot list its jobs from stopping the loop over
        // the other printers.
        L("Get-Printer | ForEach-Object { Get-PrintJob -PrinterName $_.Name -ErrorAction SilentlyContinue | Remove-PrintJob }");
        L();
        L("# ==== 6. FECHA, HORA, ZONA HORARIA Y REGIÓN (Costa Rica) ====");
        // The zone and culture are those of the machine running this code, so the new computer
        // copies the original's settings.
        L($"# Zona horaria del equipo original: {TimeZoneInfo.Local.Id}");
        L($"Set-TimeZone -Id '{Q(TimeZoneInfo.Local.Id)}'");
        L("w32tm /resync");
        L($"# Región del equipo original: {CultureInfo.CurrentCulture.Name} (separador decimal «{CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator}»)");
        L($"Set-Culture -CultureInfo '{Q(CultureInfo.CurrentCulture.Name)}'");
        L();
        L("# ==== 7. REQUISITOS: .NET Y LETRAS ====");
        L("# Nuevo Protocolo usa .NET 10 de escritorio. Si al abrir pide instalar .NET:");
        L("winget install --id Microsoft.DotNet.DesktopRuntime.10 -e");
        // Font names are deduplicated ignoring case. Each check matches only the first word, so
        // "Times New Roman" searches for 'Times*' and lists at most three files.
        var fuentes = perfiles.Select(p => p.FuenteNombre).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        L("# Letras usadas por los perfiles: " + string.Join(", ", fuentes) + ". Comprobar que estén instaladas:");
        foreach (var f in fuentes)
            L("Get-ChildItem \"$env:WINDIR\\Fonts\" | Where-Object Name -like '" + Q(f.Split(' ')[0]) + "*' | Select-Object -First 3 Name");
        L();
        L("# ==== 8. RESTAURAR LOS DATOS DE NUEVO PROTOCOLO ====");
        L("# Lo normal: abra Nuevo Protocolo › Archivo › Backup › «Restaurar desde otro archivo…» y elija el .zip.");
        L("# (En otro equipo pedirá una licencia nueva.) Solo si el programa no abre, a mano (con Nuevo Protocolo CERRADO):");
        // The newest .zip in the Backups folder, by last write time, is the one picked for the
        // manual restore.
        L($"$backup = Get-ChildItem '{Q(Path.Combine(raiz, "Backups"))}\\*.zip' | Sort-Object LastWriteTime -Descending | Select-Object -First 1");
        L("Expand-Archive -Path $backup.FullName -DestinationPath \"$env:TEMP\\NP-restaurar\" -Force");
        L("New-Item -ItemType Directory -Force -Path \"$env:LOCALAPPDATA\\TaldeVo\\NuevoProtocolo\" | Out-Null");
        L("Copy-Item \"$env:TEMP\\NP-restaurar\\Base de datos\\protocolo.db\" \"$env:LOCALAPPDATA\\TaldeVo\\NuevoProtocolo\\protocolo.db\" -Force");
        L();
        L("# ==== 9. VERIFICAR QUE TODO QUEDÓ BIEN ====");
        L("Get-Service Spooler");
        L("Get-Printer | Format-Table Name, DriverName, PortName, PrinterStatus -AutoSize");
        L("Get-PrinterDriver | Where-Object Name -like '*EPSON*' | Format-Table Name, MajorVersion, DriverVersion");
        L("# Después abra Nuevo Protocolo › Ayuda › Auditoría técnica: debe decir «Cumple con todos los requisitos previos».");
        L("# Y en Calibrar imprima la hoja de calibración para confirmar que coincide.");
        L();
        L("# ==== REFERENCIA: CALIBRACIÓN DE LOS PERFILES (se restaura sola con el backup) ====");
        // Every line in this section starts with #, so pasting it runs nothing. It only records
        // the calibration values.
        foreach (var p in perfiles)
        {
            L($"# {p.Nombre} [{(p.Tipo == TipoHoja.Testimonio ? "Testimonio" : "Protocolo")}] · impresora «{(string.IsNullOrWhiteSpace(p.Impresora) ? "predeterminada" : p.Impresora)}»");
            L($"#   Papel {p.PapelAnchoMm.ToString("0.#", ci)} × {p.PapelAltoMm.ToString("0.#", ci)} mm · {p.RenglonesPorCara} renglones de {p.AltoRenglonMm.ToString("0.##", ci)} mm · {p.FuenteNombre} {p.FuenteTamanoPt.ToString("0.#", ci)} pt");
            L($"#   Frente: sup {p.FrenteSuperiorMm.ToString("0.##", ci)} izq {p.FrenteIzquierdoMm.ToString("0.##", ci)} der {p.FrenteDerechoMm.ToString("0.##", ci)} X {p.FrenteCalibracionXMm.ToString("0.##", ci)} Y {p.FrenteCalibracionYMm.ToString("0.##", ci)} (mm)");
            L($"#   Vuelto: sup {p.VueltoSuperiorMm.ToString("0.##", ci)} izq {p.VueltoIzquierdoMm.ToString("0.##", ci)} der {p.VueltoDerechoMm.ToString("0.##", ci)} X {p.VueltoCalibracionXMm.ToString("0.##", ci)} Y {p.VueltoCalibracionYMm.ToString("0.##", ci)} (mm)");
            L("#   Compensar área no imprimible: " + (p.CompensarAreaImprimible ? "ACTIVADO" : "desactivado"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Inside PowerShell single quotes only the apostrophe needs escaping, and it is written twice.
    /// For example, L'Impr becomes 'L''Impr'.
    /// </summary>
    internal static string Q(string t) => t.Replace("'", "''");
}
