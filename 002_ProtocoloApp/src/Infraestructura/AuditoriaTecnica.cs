/*
 * Builds a technical audit of the machine as a `ResultadoAuditoria`, a flat list of
 * `ItemAuditoria` entries. Each entry has a section, a key, a text value and an optional Ok flag,
 * where null means neutral and false means a problem. `EscanearAsync` runs `Escanear` on its own
 * STA thread. `Escanear` fills the shared list section by section, partly through `Red`,
 * `TicketReal`, `Estadistica` and `EstructuraProtocolo`, and then puts the prerequisite checklist
 * at the front. The result can be stored once per month as JSON and reloaded by `MesAnterior`.
 * `Comparar` diffs two months while skipping the items that `Variable` marks as volatile, and
 * `ExportarPdf` prints both months and their differences.
 */
using System.IO;
using System.Printing;
using System.Text.Json;
using Protocolo.Core.Dominio;
using Protocolo.Core.Utilidades;
using Protocolo.Data;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// All members are static. The only static fields are the JSON options and the list of volatile
/// sections; everything else travels as parameters or as the item list passed to each helper.
/// </summary>
public static class AuditoriaTecnica
{
    /// <summary>
    /// Corre la auditoría en un hilo propio con un apartamento STA. La impresora y las colas se revisan con WPF
    /// (System.Printing), y WPF exige STA; en una tarea común esa revisión lanza «Invalid thread apartment state:
    /// Expected: STA. Actual: Unknown», se cuenta el problema como «requerimiento que falla» y arruina el resultado.
    /// </summary>
    public static Task<ResultadoAuditoria> EscanearAsync(IReadOnlyList<PerfilImpresion> perfiles, string textoLicencia, bool licenciaVigente, DatosPantalla pantalla)
    {
        // The completion source lets the caller await work that runs on a plain thread. The result
        // or any exception from `Escanear` is forwarded to it, so the task completes either way.
        var tcs = new TaskCompletionSource<ResultadoAuditoria>();
        // `IsBackground` lets the process exit while a scan is still running, instead of waiting
        // for the thread.
        var hilo = new Thread(() => { try { tcs.SetResult(Escanear(perfiles, textoLicencia, licenciaVigente, pantalla)); } catch (Exception ex) { tcs.SetException(ex); } }) { IsBackground = true, Name = "Auditoría técnica" };
        // The apartment state has to be set before `Start`; once the thread is running it can no
        // longer be changed.
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        return tcs.Task;
    }

    private static ResultadoAuditoria Escanear(IReadOnlyList<PerfilImpresion> perfiles, string textoLicencia, bool licenciaVigente, DatosPantalla pantalla)
    {
        // `it` is the same list object as `r.Items`. Every section appends to it in the order the
        // report shows, and the checklist is inserted at position 0 at the end.
        var r = new ResultadoAuditoria();
        var it = r.Items;

        // --- Equipo y sistema operativo --------------------------------------
        using var nt = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        // Returns null when the registry key could not be opened or the value is missing. In the
        // interpolated strings below, that null simply becomes empty text.
        string? Val(string n) => nt?.GetValue(n)?.ToString();
        var build = Environment.OSVersion.Version.Build;
        // El registro de Windows 11 todavía reporta «Windows 10» en «ProductName»; la verdad está en el número de versión.
        var encabezado = Val("ProductName") ?? "Windows";
        // For example, build 22631 together with a `ProductName` of "Windows 10 Pro" is shown as
        // "Windows 11 Pro". Builds below 22000 keep the registry text unchanged.
        if (build >= 22000 && encabezado.Contains("Windows 10"))
            encabezado = encabezado.Replace("Windows 10", "Windows 11");
        it.Add(new ItemAuditoria("Equipo y sistema operativo", "Equipo", Environment.MachineName));
        it.Add(new ItemAuditoria("Equipo y sistema operativo", "Usuario de Windows", Environment.UserName));
        it.Add(new ItemAuditoria("Equipo y sistema operativo", "Sistema operativo",
            $"{encabezado} {Val("DisplayVersion")} (compilación {Val("CurrentBuild")}.{Val("UBR")})".Trim()));
        it.Add(new ItemAuditoria("Equipo y sistema operativo", "Descripción", System.Runtime.InteropServices.RuntimeInformation.OSDescription));
        it.Add(new ItemAuditoria("Equipo y sistema operativo", "Arquitectura", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()));
        it.Add(new ItemAuditoria("Equipo y sistema operativo", ".NET", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription));
        it.Add(new ItemAuditoria("Equipo y sistema operativo", "Versión de Nuevo Protocolo", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?"));
        it.Add(new ItemAuditoria("Equipo y sistema operativo", "Idioma / región",
            $"{System.Globalization.CultureInfo.CurrentCulture.DisplayName} ({System.Globalization.CultureInfo.CurrentCulture.Name}); decimal «{System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator}»"));
        // The P0 format multiplies by 100 without decimals, so a scale of 1.25 is shown as 125
        // percent (the exact spacing depends on the culture).
        it.Add(new ItemAuditoria("Equipo y sistema operativo", "Pantalla", $"{pantalla.AnchoPx} × {pantalla.AltoPx} px, escala {pantalla.Escala:P0}"));
        it.Add(new ItemAuditoria("Equipo y sistema operativo", "Carpeta de datos", RutasApp.CarpetaDatos));
        var rutaDb = Path.Combine(RutasApp.CarpetaDatos, "protocolo.db");
        // The size is divided by 1024 and rounded to whole KB, so a 2,560,000-byte file shows as
        // 2500 KB. The same path is checked again later for the checklist.
        it.Add(new ItemAuditoria("Equipo y sistema operativo", "Base de datos", File.Exists(rutaDb) ? $"{rutaDb} ({new FileInfo(rutaDb).Length / 1024.0:0} KB)" : "no encontrada"));
        try
        {
            // `GetPathRoot` gives the drive root of the data folder. Any failure here, such as a
            // path `DriveInfo` rejects, is swallowed by the empty catch and the disk item is left
            // out.
            var unidad = new DriveInfo(Path.GetPathRoot(RutasApp.CarpetaDatos)!);
            double libreGb = unidad.AvailableFreeSpace / 1024.0 / 1024 / 1024;
            // The Ok flag is true at 1 GB or more of free space and false below it. For example,
            // 0.8 GB is flagged.
            it.Add(new ItemAuditoria("Equipo y sistema operativo", "Espacio libre en disco", $"{libreGb:0.0} GB libres de {unidad.TotalSize / 1024.0 / 1024 / 1024:0} GB ({unidad.Name})", libreGb >= 1));
        }
        catch { }
        try
        {
            // The figure is the memory the garbage collector reports as available to the process,
            // shown in GB with one decimal.
            var mem = GC.GetGCMemoryInfo();
            double ramGb = mem.TotalAvailableMemoryBytes / 1024.0 / 1024 / 1024;
            it.Add(new ItemAuditoria("Equipo y sistema operativo", "Memoria RAM", $"{ramGb:0.0} GB"));
        }
        catch { }
        // Red Wi-Fi e internet. Sin internet el programa sigue funcionando todo (imprime, guarda), salvo las
        // actualizaciones automáticas; lo que importa avisar es cuando el equipo está conectado a una red pero sin
        // salida a internet (cable desconectado o la Wi-Fi que conecta pero no lleva a ninguna parte).
        Red(it);
        // Fecha de instalación del programa: guardada al instalar con la versión de antes de esta novedad, con
        // la fecha de la base de datos si no (queda marcada como aproximada).
        var instalacion = RegistroInstalacion.Leer();
        // A null record means nothing was saved about the installation, and a single "no
        // registrada" item is written instead.
        if (instalacion != null)
        {
            // The Ok flag stays neutral (null) when the recorded machine name equals the current
            // one, ignoring case. It is false when the names differ.
            it.Add(new ItemAuditoria("Instalación y restauraciones", "Fecha de instalación",
                instalacion.PrimeraInstalacion.ToString("dd/MM/yyyy hh:mm tt")
                + (instalacion.FechaAproximada ? " (aproximada: fecha de la base de datos)" : "")
                + $" · equipo «{instalacion.Equipo}»",
                string.Equals(instalacion.Equipo, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? null : false));
            // One item per recorded program version, each with the moment it started being used.
            foreach (var v in instalacion.Versiones)
                it.Add(new ItemAuditoria("Instalación y restauraciones", $"Versión {v.Version}", $"en uso desde {v.Desde:dd/MM/yyyy hh:mm tt}"));
        }
        else it.Add(new ItemAuditoria("Instalación y restauraciones", "Fecha de instalación", "no registrada"));
        // Hora del instalador: lo anotó al final de la instalación (útil para saber que actualizó).
        if (RegistroInstalacion.InstalacionDelPrograma() is { } hi)
            it.Add(new ItemAuditoria("Instalación y restauraciones", "Instalación actual del programa (instalador)", hi.ToString("dd/MM/yyyy hh:mm tt")));

        // Restauraciones documentadas: tomadas del historial de backups (cuándo y de qué archivo).
        var restauraciones = ServicioBackup.Historial().Where(h => h.Tipo == "Restauración").OrderByDescending(h => h.Fecha).ToList();
        // Restorations are the backup history entries of type "Restauración", newest first. One
        // summary line is followed by one line per restoration.
        it.Add(new ItemAuditoria("Instalación y restauraciones", "Restauraciones",
            restauraciones.Count > 0 ? $"{restauraciones.Count} restauración(es)" : "ninguna"));
        foreach (var o in restauraciones)
            it.Add(new ItemAuditoria("Instalación y restauraciones", $"Restauración {o.Fecha:dd/MM/yyyy hh:mm tt}",
                Path.GetFileName(o.Archivo) + " · " + o.Detalle));

        // --- Fecha, hora y zona horaria --------------------------------------
        var zona = TimeZoneInfo.Local;
        // The offset is taken for the current moment, so it includes daylight saving time when the
        // zone uses it.
        var offset = zona.GetUtcOffset(DateTime.Now);
        it.Add(new ItemAuditoria("Fecha, hora y zona horaria", "Fecha y hora del equipo", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")));
        // The sign is written by hand because the `hh\:mm` TimeSpan format drops it. A −6 h offset
        // sets Ok to true; any other offset leaves it neutral.
        it.Add(new ItemAuditoria("Fecha, hora y zona horaria", "Zona horaria", $"{zona.DisplayName} (UTC{(offset < TimeSpan.Zero ? "−" : "+")}{offset:hh\\:mm})", offset == TimeSpan.FromHours(-6) ? true : null));
        if (pantalla.HoyLicencia is { } hoyLic)
        {
            // If the license already recorded a "today" later than the machine's date, the clock
            // has gone back relative to it. For example, a license day that is one day ahead makes
            // this true and flags the item.
            bool atrasado = hoyLic.Date > DateTime.Today;
            it.Add(new ItemAuditoria("Fecha, hora y zona horaria", "Reloj contra la licencia",
                atrasado ? $"el reloj está ATRASADO: la licencia ya registró el {hoyLic:dd/MM/yyyy} (las fechas y la licencia pueden fallar)" : "correcto",
                !atrasado));
        }

        // --- Version y actualizaciones -------------------------------------
        var rutaExe = Environment.ProcessPath ?? "";
        // The program counts as installed only when the executable path contains both
        // "AppData\Local" and a "\current\" folder, ignoring case. Any other location is reported
        // as running from a plain folder.
        var instalado = rutaExe.Contains(Path.Combine("AppData", "Local"), StringComparison.OrdinalIgnoreCase)
                        && rutaExe.Contains(Path.DirectorySeparatorChar + "current" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        it.Add(new ItemAuditoria("Versión y actualizaciones", "Versión instalada", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?"));
        it.Add(new ItemAuditoria("Versión y actualizaciones", "Ejecutable", rutaExe));
        it.Add(new ItemAuditoria("Versión y actualizaciones", "Instalación", instalado ? "Instalado con el instalador (Velopack)" : "Ejecutado desde una carpeta (prueba / desarrollo)"));
        // The executable's last-write time stands in for the last update time. Read errors drop
        // the item.
        try { if (File.Exists(rutaExe)) it.Add(new ItemAuditoria("Versión y actualizaciones", "Fecha de la última actualización", File.GetLastWriteTime(rutaExe).ToString("dd/MM/yyyy HH:mm"))); }
        catch { }
        it.Add(new ItemAuditoria("Versión y actualizaciones", "Actualizaciones automáticas", "no configuradas (se instala manualmente)"));

        // --- Base de datos -------------------------------------------------
        if (pantalla.BaseDatos is { } db)
        {
            // Only the exact text "ok", ignoring case, counts as intact. Any other integrity text
            // is shown as is and flagged false.
            bool integra = string.Equals(db.Integridad, "ok", StringComparison.OrdinalIgnoreCase);
            it.Add(new ItemAuditoria("Base de datos", "Revisión de integridad (SQLite)", integra ? "ok (sin daños)" : db.Integridad, integra));
            it.Add(new ItemAuditoria("Base de datos", "Libros / escrituras", $"{db.Libros} libro(s) · {db.Escrituras} escritura(s)"));
            it.Add(new ItemAuditoria("Base de datos", "Perfiles / notarios", $"{db.Perfiles} perfil(es) · {db.Notarios} notario(s)"));
            it.Add(new ItemAuditoria("Base de datos", "Tamaño", $"{db.TamanoBytes / 1024.0:0} KB"));
            it.Add(new ItemAuditoria("Base de datos", "Ruta", db.Ruta));
        }
        else it.Add(new ItemAuditoria("Base de datos", "Estado", "no se pudo revisar la base de datos", false));

        // --- Servicio de impresión de Windows -------------------------------
        bool spooler;
        // The spooler counts as running when a process named "spoolsv" exists. If the process list
        // cannot be read, it is reported as stopped.
        try { spooler = System.Diagnostics.Process.GetProcessesByName("spoolsv").Length > 0; } catch { spooler = false; }
        it.Add(new ItemAuditoria("Servicio de impresión de Windows", "Cola de impresión (Spooler)", spooler ? "funcionando" : "DETENIDO: Windows no puede imprimir. Reinícielo en Servicios › Cola de impresión", spooler));

        // --- Impresoras (instaladas) ----------------------------------------
        // Lo que importa no es si «imprime de prueba»: es saber el modelo y el driver de cada impresora, los tamaños
        // de hoja que ofrece el driver y qué cosas puede estar impidiendo que imprima.
        var impresorasInfo = new List<(string nombre, bool predeterminada, List<(double w, double h)> tamanos)>();
        // This stays empty when there is no default queue. It is used again to match a profile
        // whose printer field is blank.
        var predeterminada = "";
        try
        {
            // `LocalPrintServer` and the queues come from System.Printing, which is why the whole
            // scan runs on an STA thread.
            using var servidor = new LocalPrintServer();
            // Failing to read the default queue only leaves `predeterminada` empty; the printer
            // list is still read.
            try { using var colaPredeterminada = LocalPrintServer.GetDefaultPrintQueue(); predeterminada = colaPredeterminada.FullName; } catch { }

            // Both local queues and network connections are listed. Each queue is disposed in the
            // `finally` below, whatever happens inside.
            foreach (var cola in servidor.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]))
            {
                // The "Impresora: " prefix matters: `Variable` uses it to skip volatile printer
                // items when two months are compared.
                string impresora = "Impresora: " + cola.FullName;
                var tamanos = new List<(double w, double h)>();
                try
                {
                    bool esPredeterminada = string.Equals(cola.FullName, predeterminada, StringComparison.OrdinalIgnoreCase);
                    string driverCola = "";
                    try
                    {
                        // `Refresh` loads the queue's current properties before the driver name is
                        // read. If that fails, the driver stays empty and `DatosDriver` returns
                        // "?" values.
                        cola.Refresh();
                        driverCola = cola.QueueDriver?.Name ?? "";
                    }
                    catch { }

                    // El driver de la cola en el registro: ahí están la marca, la versión, los archivos y el software.
                    var (fabricante, versionDriver, rutaDriver, configuracion, inf) = DatosDriver(driverCola);

                    it.Add(new ItemAuditoria(impresora, "Predeterminada de Windows", esPredeterminada ? "Sí" : "No"));
                    it.Add(new ItemAuditoria(impresora, "Marca", fabricante));
                    it.Add(new ItemAuditoria(impresora, "Modelo / driver", string.IsNullOrEmpty(driverCola) ? "?" : driverCola));
                    it.Add(new ItemAuditoria(impresora, "Versión del driver", versionDriver));
                    it.Add(new ItemAuditoria(impresora, "Ruta del driver", rutaDriver));
                    if (!string.IsNullOrEmpty(configuracion))
                        it.Add(new ItemAuditoria(impresora, "Archivo de configuración", configuracion));
                    if (!string.IsNullOrEmpty(inf))
                        it.Add(new ItemAuditoria(impresora, "INF", inf));

                    // Versión del sistema de impresión: la del archivo del driver (lo que Windows instaló).
                    var versionArchivo = DriverImpresora.VersionArchivo(rutaDriver);
                    if (versionArchivo.Length > 0) it.Add(new ItemAuditoria(impresora, "Versión del sistema de impresión", versionArchivo));
                    // Versión del paquete del driver: la fecha y número con que se publicó en el .INF (DriverVer).
                    var versionInf = DriverImpresora.VersionInf(inf);
                    if (versionInf.Length > 0) it.Add(new ItemAuditoria(impresora, "Versión del paquete (DriverVer)", versionInf));

                    // Software de la propia marca instalado en Windows: suele traer el motor de impresión aparte.
                    if (fabricante.Contains("EPSON", StringComparison.OrdinalIgnoreCase) || driverCola.Contains("EPSON", StringComparison.OrdinalIgnoreCase))
                    {
                        var soft = DriverImpresora.SoftwareDe("EPSON");
                        it.Add(new ItemAuditoria(impresora, "Software EPSON instalado", soft.Count == 0 ? "ninguno registrado" : string.Join("; ", soft.Select(x => x.Nombre + " " + x.Version))));
                        it.Add(new ItemAuditoria(impresora, "Firmware de la impresora", "no se puede leer desde Windows (verlo en el panel de la impresora o en Epson Software Updater)"));
                    }

                    // Puerto: determina cómo llegan las hojas a la impresora (local, red, WSD…).
                    string puerto = "";
                    try { puerto = cola.QueuePort?.Name ?? ""; } catch { }
                    it.Add(new ItemAuditoria(impresora, "Puerto", puerto));
                    // Queue names starting with a double backslash are shared connections. Ports
                    // containing "WSD", "IP" (ignoring case) or a dot count as network printers.
                    // Anything else, such as "USB001", counts as local.
                    it.Add(new ItemAuditoria(impresora, "Tipo", cola.FullName.StartsWith(@"\\") ? "Conexión de red (servidor de impresión)"
                        : puerto.Contains("WSD", StringComparison.OrdinalIgnoreCase) || puerto.Contains("IP", StringComparison.OrdinalIgnoreCase) || puerto.Contains('.') ? "Red (local)"
                        : "Local / USB"));

                    string estado;
                    try { estado = cola.QueueStatus.ToString(); } catch { estado = "no disponible"; }
                    // A status of "None" means no status flags are set, so it is shown as "Lista".
                    it.Add(new ItemAuditoria(impresora, "Estado", estado == "None" ? "Lista" : estado));

                    // Lo que tiene parada la impresora ahora mismo (atasco, sin papel, tapa abierta, pausa…).
                    try
                    {
                        // These property reads share one try: if any of them throws, both the
                        // alerts item and the job items for this printer are left out.
                        var alertas = new List<string>();
                        if (cola.IsOffline) alertas.Add("sin conexión");
                        if (cola.IsPaused) alertas.Add("en pausa");
                        if (cola.IsInError) alertas.Add("con error");
                        if (cola.IsPaperJammed) alertas.Add("papel atascado");
                        if (cola.IsOutOfPaper) alertas.Add("sin papel");
                        if (cola.IsOutOfMemory) alertas.Add("sin memoria");
                        if (cola.HasPaperProblem) alertas.Add("problema de papel");
                        if (cola.NeedUserIntervention) alertas.Add("requiere atención en la impresora");
                        if (cola.IsDoorOpened) alertas.Add("tapa abierta");
                        if (cola.IsTonerLow) alertas.Add("tinta / tóner bajo");
                        // The alerts item is neutral (null) when there are no alerts and false
                        // otherwise, so it never counts as a pass.
                        it.Add(new ItemAuditoria(impresora, "Alertas de la impresora", alertas.Count == 0 ? "ninguna" : string.Join(", ", alertas),
                            alertas.Count == 0 ? null : false));

                        // Trabajos en cola: uno atascado deja a las demás esperando sin decir por qué.
                        var trabajos = cola.GetPrintJobInfoCollection().Cast<PrintSystemJobInfo>().ToList();
                        // A job counts as a problem when it is in error, blocked, paused or
                        // retained, or when it was submitted more than 10 minutes ago. Both times
                        // are compared in UTC, so a job sent 12 minutes ago is included.
                        var problematicos = trabajos.Where(j => j.IsInError || j.IsBlocked || j.IsPaused || j.IsRetained
                            || (DateTime.UtcNow - j.TimeJobSubmitted.ToUniversalTime()).TotalMinutes > 10).ToList();
                        it.Add(new ItemAuditoria(impresora, "Trabajos en cola",
                            trabajos.Count == 0 ? "ninguno" : $"{trabajos.Count} (atascados o viejos: {problematicos.Count})",
                            problematicos.Count == 0 ? null : false));
                        // At most five problem jobs get their own item; the count above still
                        // includes all of them.
                        foreach (var j in problematicos.Take(5))
                            it.Add(new ItemAuditoria(impresora, $"Trabajo #{j.JobIdentifier}",
                                $"«{j.Name}» enviado {j.TimeJobSubmitted.ToLocalTime():dd/MM HH:mm} · {j.JobStatus}", false));
                        // Every job info object is disposed once its data has been copied into
                        // items.
                        foreach (var j in trabajos) j.Dispose();
                    }
                    catch { }

                    // Tamaños de hoja que el driver dice aceptar.
                    try
                    {
                        // Without a ticket argument, the capabilities are those of the queue's
                        // default settings.
                        var caps = cola.GetPrintCapabilities();
                        var listados = new List<string>();
                        foreach (var size in caps.PageMediaSizeCapability)
                        {
                            if (size.Width is { } dw && size.Height is { } dh)
                            {
                                // Print capability sizes come in 1/96-inch units. For example, 816
                                // × 1056 becomes 215.9 × 279.4 mm.
                                double w = dw * 25.4 / 96.0, h = dh * 25.4 / 96.0;
                                tamanos.Add((w, h));
                                listados.Add($"{size.PageMediaSizeName?.ToString() ?? "Personalizado"} ({w:0} × {h:0} mm)");
                            }
                        }
                        it.Add(new ItemAuditoria(impresora, "Tamaños de hoja", listados.Count == 0 ? "el driver no informó tamaños" : string.Join("; ", listados)));
                        // `Soporta` accepts a match within 3 mm in either orientation, so an entry
                        // of 330 × 216 also counts as 216 × 330.
                        it.Add(new ItemAuditoria(impresora, "Oficio 216 × 330 mm", Soporta(tamanos, 216, 330) ? "disponible" : "NO aparece en el driver", Soporta(tamanos, 216, 330)));
                        // This only checks that the driver reports a scaling range; the range
                        // itself is not read.
                        bool escalaOk = caps.PageScalingFactorRange != null;
                        it.Add(new ItemAuditoria(impresora, "Escala 100 %", escalaOk ? "admitida" : "el driver no informa escala"));
                    }
                    catch (Exception ex) { it.Add(new ItemAuditoria(impresora, "Tamaños de hoja", "no se pudieron leer: " + ex.Message, false)); }

                    // A printer is counted only if its inner block got this far. This list feeds
                    // the printer-count and paper checks of the checklist.
                    impresorasInfo.Add((cola.FullName, esPredeterminada, tamanos));
                }
                catch (Exception ex) { it.Add(new ItemAuditoria(impresora, "Error", ex.Message, false)); }
                finally { cola.Dispose(); }
            }
        }
        catch (Exception ex)
        {
            // Reached only when the server or the queue list itself cannot be opened; failures of
            // a single printer are handled inside the loop.
            it.Add(new ItemAuditoria("Impresoras", "Error al listar impresoras", ex.Message, false));
        }

        // --- Lista de verificación: lo que necesita el programa -------------
        var req = new List<ItemAuditoria>();
        // The checklist items are built into `req` so they can be evaluated together and then
        // moved to the top of the report.
        req.Add(new ItemAuditoria("Requisitos previos", "Windows 10 o superior", $"compilación {build}", build >= 10240));
        req.Add(new ItemAuditoria("Requisitos previos", ".NET 9 o superior", Environment.Version.ToString(), Environment.Version.Major >= 9));
        req.Add(new ItemAuditoria("Requisitos previos", "Al menos una impresora instalada", $"{impresorasInfo.Count} impresora(s)", impresorasInfo.Count > 0));
        req.Add(new ItemAuditoria("Requisitos previos", "Pantalla de al menos 1280 × 720", $"{pantalla.AnchoPx} × {pantalla.AltoPx}", pantalla.AnchoPx >= 1280 && pantalla.AltoPx >= 720));
        bool escribible;
        // The folder is created if needed, a probe file is written and deleted, and only if every
        // step succeeds is the folder counted as writable.
        try { Directory.CreateDirectory(RutasApp.CarpetaDatos); var t = Path.Combine(RutasApp.CarpetaDatos, ".prueba"); File.WriteAllText(t, "ok"); File.Delete(t); escribible = true; }
        catch { escribible = false; }
        req.Add(new ItemAuditoria("Requisitos previos", "Carpeta de datos con permiso de escritura", RutasApp.CarpetaDatos, escribible));
        req.Add(new ItemAuditoria("Requisitos previos", "Base de datos", File.Exists(rutaDb) ? "encontrada" : "no encontrada", File.Exists(rutaDb)));
        req.Add(new ItemAuditoria("Requisitos previos", "Licencia vigente", licenciaVigente ? "vigente" : "no vigente", licenciaVigente));

        // Perfil principal para la impresión de protocolo (el predeterminado, y si no el primero).
        var perfil = perfiles.FirstOrDefault(p => p.Tipo == TipoHoja.Protocolo && p.Predeterminado) ?? perfiles.FirstOrDefault(p => p.Tipo == TipoHoja.Protocolo);
        if (perfil != null)
        {
            // A blank printer in the profile means the Windows default queue read earlier, which
            // may itself be empty.
            string nombreImp = string.IsNullOrWhiteSpace(perfil.Impresora) ? predeterminada : perfil.Impresora;
            // `FirstOrDefault` on a value tuple returns a tuple whose `nombre` is null when
            // nothing matches. That is why the checks below test `imp.nombre != null`.
            var imp = impresorasInfo.FirstOrDefault(c => string.Equals(c.nombre, nombreImp, StringComparison.OrdinalIgnoreCase));
            req.Add(new ItemAuditoria("Requisitos previos", "Impresora del perfil de protocolo instalada", string.IsNullOrEmpty(nombreImp) ? "sin impresora" : nombreImp, imp.nombre != null));
            // The paper check passes only when the printer was found and one of its sizes is
            // within 3 mm of the profile's paper in either orientation.
            req.Add(new ItemAuditoria("Requisitos previos", $"La impresora acepta el papel {perfil.PapelAnchoMm:0} × {perfil.PapelAltoMm:0} mm", imp.nombre == null ? "impresora no encontrada" : (Soporta(imp.tamanos, perfil.PapelAnchoMm, perfil.PapelAltoMm) ? "sí" : "no aparece en el driver (se pedirá como tamaño personalizado)"), imp.nombre != null && Soporta(imp.tamanos, perfil.PapelAnchoMm, perfil.PapelAltoMm)));
            req.Add(new ItemAuditoria("Requisitos previos", "«Compensar el área no imprimible» activado", perfil.CompensarAreaImprimible ? "activado" : "DESACTIVADO", perfil.CompensarAreaImprimible));
            // Lo realmente pedido al driver (nombre, escala, márgenes que devuelve) y los márgenes que corresponden.
            if (imp.nombre != null) TicketReal(it, imp.nombre, perfil);
            // The font is checked against the font names the caller placed in `pantalla.Fuentes`.
            req.Add(new ItemAuditoria("Requisitos previos", "Letra «" + perfil.FuenteNombre + "» instalada", pantalla.Fuentes.Contains(perfil.FuenteNombre) ? "sí" : "no", pantalla.Fuentes.Contains(perfil.FuenteNombre)));
        }
        else req.Add(new ItemAuditoria("Requisitos previos", "Perfil de impresión de protocolo", "no existe", false));

        // Only an explicit false fails the checklist; neutral (null) items count as met.
        r.CumpleRequisitos = req.All(x => x.Ok != false);
        // The checklist is built last because it needs the printer data, and inserting at 0 puts
        // it first in the report and in the PDF.
        it.InsertRange(0, req);

        // --- Calibraciones ---------------------------------------------------
        foreach (var p in perfiles)
        {
            // Every profile gets its own section, protocol and testimony alike, keyed by the
            // profile name.
            var sec = "Calibración: " + p.Nombre;
            it.Add(new ItemAuditoria(sec, "Tipo de hoja", p.Tipo == TipoHoja.Testimonio ? "Testimonio (papel de seguridad)" : "Protocolo"));
            it.Add(new ItemAuditoria(sec, "Impresora", string.IsNullOrWhiteSpace(p.Impresora) ? "(predeterminada de Windows)" : p.Impresora));
            it.Add(new ItemAuditoria(sec, "Perfil predeterminado", p.Predeterminado ? "Sí" : "No"));
            it.Add(new ItemAuditoria(sec, "Papel", $"{p.PapelAnchoMm:0.#} × {p.PapelAltoMm:0.#} mm"));
            // `Mm` is a local function declared near the end of this method; local functions can
            // be called before their declaration.
            it.Add(new ItemAuditoria(sec, "Frente · superior", Mm(p.FrenteSuperiorMm)));
            it.Add(new ItemAuditoria(sec, "Frente · izquierdo", Mm(p.FrenteIzquierdoMm)));
            it.Add(new ItemAuditoria(sec, "Frente · derecho", Mm(p.FrenteDerechoMm)));
            it.Add(new ItemAuditoria(sec, "Frente · calibración X", Mm(p.FrenteCalibracionXMm)));
            it.Add(new ItemAuditoria(sec, "Frente · calibración Y", Mm(p.FrenteCalibracionYMm)));
            it.Add(new ItemAuditoria(sec, "Vuelto · superior", Mm(p.VueltoSuperiorMm)));
            it.Add(new ItemAuditoria(sec, "Vuelto · izquierdo", Mm(p.VueltoIzquierdoMm)));
            it.Add(new ItemAuditoria(sec, "Vuelto · derecho", Mm(p.VueltoDerechoMm)));
            it.Add(new ItemAuditoria(sec, "Vuelto · calibración X", Mm(p.VueltoCalibracionXMm)));
            it.Add(new ItemAuditoria(sec, "Vuelto · calibración Y", Mm(p.VueltoCalibracionYMm)));
            it.Add(new ItemAuditoria(sec, "Renglones por cara", p.RenglonesPorCara.ToString()));
            it.Add(new ItemAuditoria(sec, "Alto del renglón", Mm(p.AltoRenglonMm)));
            it.Add(new ItemAuditoria(sec, "Elevación del texto", Mm(p.ElevacionTextoMm)));
            it.Add(new ItemAuditoria(sec, "Entrelínea (subir)", Mm(p.DesplazamientoEntrelineaMm)));
            it.Add(new ItemAuditoria(sec, "Letra", $"{p.FuenteNombre} {p.FuenteTamanoPt:0.#} pt"));
            it.Add(new ItemAuditoria(sec, "Justificar / relleno", $"{(p.Justificar ? "Sí" : "No")} / {p.Relleno}"));
            it.Add(new ItemAuditoria(sec, "Compensar área no imprimible", p.CompensarAreaImprimible ? "Activado" : "DESACTIVADO", p.CompensarAreaImprimible));
            it.Add(new ItemAuditoria(sec, "Modo prevención", p.ModoPrevencion ? "Activado" : "Desactivado"));
            it.Add(new ItemAuditoria(sec, "Colocación de la hoja", (p.HojaBocaAbajo ? "Boca abajo" : "Boca arriba") + ", " + (p.EncabezadoEntraPrimero ? "arriba entra primero" : "abajo entra primero")));
        }

        // --- Backup -----------------------------------------------------------
        try
        {
            var cfg = ServicioBackup.LeerConfig();
            var ultimo = ServicioBackup.UltimoExitoso();
            // Without any successful backup, `dias` is `int.MaxValue`, so the 7-day check fails. A
            // backup from 8 days ago also fails, while one from 7 days ago passes.
            var dias = ultimo == null ? int.MaxValue : (DateTime.Today - ultimo.Fecha.Date).Days;
            it.Add(new ItemAuditoria("Backup", "Último backup", ultimo == null ? "NUNCA (no hay información respaldada)" : ServicioBackup.TextoUltimo(ultimo) + " — información respaldada hasta ese día", dias <= 7));
            if (ultimo != null)
                it.Add(new ItemAuditoria("Backup", "Archivo del último backup", ultimo.Archivo, File.Exists(ultimo.Archivo) ? null : false));
            // Three cases: no configured path means the default folder; a configured path equal to
            // `Raiz` means the user's choice is in use; any other configured path is reported as
            // unavailable and flagged.
            it.Add(new ItemAuditoria("Backup", "Carpeta de backups", ServicioBackup.Raiz + (string.IsNullOrWhiteSpace(cfg.Ruta) ? " (predeterminada)" : string.Equals(cfg.Ruta, ServicioBackup.Raiz, StringComparison.OrdinalIgnoreCase) ? " (elegida por el usuario)" : " — la elegida (" + cfg.Ruta + ") NO está disponible"),
                string.IsNullOrWhiteSpace(cfg.Ruta) || string.Equals(cfg.Ruta, ServicioBackup.Raiz, StringComparison.OrdinalIgnoreCase) ? null : false));
            it.Add(new ItemAuditoria("Backup", "Backup automático", cfg.Automatico ? "activado, todos los días a las " + ServicioBackup.Hora12(cfg.HoraDia) : "desactivado"));
            var archivos = Directory.Exists(ServicioBackup.CarpetaBackups) ? Directory.GetFiles(ServicioBackup.CarpetaBackups, "*.zip") : Array.Empty<string>();
            // The total size of all the zip files is shown in MB with one decimal. For example,
            // 3,145,728 bytes gives 3.0 MB.
            it.Add(new ItemAuditoria("Backup", "Backups guardados", $"{archivos.Length} archivo(s) · {archivos.Sum(z => new FileInfo(z).Length) / 1024.0 / 1024:0.0} MB"));
            // El driver y los programas de la impresora tambien se respaldan: sin ellos, ante una reinstalacion hay que
            // ir a buscarlos a la web, y si la impresora se descontinuo o el sitio cambio, el equipo quedaria sin poder imprimir.
            var carpetaDriver = Path.Combine(ServicioBackup.Raiz, "Driver");
            // Each subfolder name under "Driver" is listed as one saved brand.
            var marcas = Directory.Exists(carpetaDriver) ? Directory.GetDirectories(carpetaDriver).Select(Path.GetFileName).ToList() : [];
            // No saved driver flags the item false; having one leaves it neutral.
            it.Add(new ItemAuditoria("Backup", "Driver respaldado", marcas.Count == 0 ? "ninguno todavía (se guarda al crear un backup)" : string.Join("; ", marcas) + " — en " + carpetaDriver, marcas.Count == 0 ? false : null));
            // Failed history entries from the last 31 days are counted, measured from the current
            // moment.
            int errores = ServicioBackup.Historial().Count(h => !h.Exito && (DateTime.Now - h.Fecha).TotalDays <= 31);
            if (errores > 0) it.Add(new ItemAuditoria("Backup", "Backups con error (último mes)", errores.ToString(), false));
        }
        catch (Exception ex) { it.Add(new ItemAuditoria("Backup", "Error", ex.Message, false)); }

        // --- Estadística --------------------------------------------------
        Estadistica(it, pantalla.BaseDatos);

        // --- Estructura del protocolo ---------------------------------------
        EstructuraProtocolo(it, perfiles);

        // --- Bitácora: errores y trabajos recientes -------------------------
        var errs = Bitacora.Errores();
        // The summary is true with no errors and neutral otherwise. Each listed error is flagged
        // false on its own.
        it.Add(new ItemAuditoria("Errores recientes (último mes)", "Errores registrados",
            errs.Count == 0 ? "ninguno" : $"{errs.Count} en el último mes (se muestran los 20 más recientes)",
            errs.Count == 0 ? true : null));
        // The first 20 entries, in the order `Bitacora.Errores` returns them, are listed. The
        // detail text is preferred, with the message used when the detail is empty.
        foreach (var e in errs.Take(20))
            it.Add(new ItemAuditoria("Errores recientes (último mes)", $"{e.Fecha:dd/MM/yyyy HH:mm:ss} · {e.Donde}",
                string.IsNullOrEmpty(e.Detalle) ? e.Mensaje : e.Detalle, false));

        var imps = Bitacora.Impresiones();
        int impsConError = imps.Count(x => !x.Exito);
        // Shows millimetres with up to two decimals and centimetres with up to three. For example,
        // 12.5 gives "12.5 mm (1.25 cm)".
        string Mm(double mm) => $"{mm:0.##} mm ({mm / 10:0.###} cm)";
        // The summary is neutral with no prints, true when none failed, and false when any failed.
        it.Add(new ItemAuditoria("Historial de impresiones (último mes)", "Resumen",
            imps.Count == 0 ? "sin impresiones en el último mes" : $"{imps.Count} impresión(es) · {imps.Sum(x => x.Caras)} cara(s) · {impsConError} con error (se muestran las 20 más recientes)",
            imps.Count == 0 ? null : impsConError == 0));
        foreach (var im in imps.Take(20))
            it.Add(new ItemAuditoria("Historial de impresiones (último mes)",
                $"{im.Fecha:dd/MM/yyyy HH:mm} · {im.Tipo}",
                $"{im.Trabajo} · perfil «{im.Perfil}» · {im.Impresora} · {im.Caras} cara(s) · " + (im.Exito ? "enviada" : "ERROR: " + im.Error),
                im.Exito));

        // --- Licencia -----------------------------------------------------
        it.Add(new ItemAuditoria("Licencia", "Estado", licenciaVigente ? "Vigente" : "No vigente", licenciaVigente));
        // `n` numbers only the license lines that have no usable "key: value" form.
        int n = 1;
        // Carriage returns are removed, and each line is trimmed before it is checked.
        foreach (var linea in textoLicencia.Replace("\r", "").Split('\n').Select(l => l.Trim()))
        {
            if (linea.Length == 0) continue;
            var p = linea.IndexOf(':');
            // Text before the first colon becomes the key and the rest becomes the value, so
            // "Tipo: anual" gives key "Tipo" and value "anual". A line that starts with a colon or
            // has none becomes "Detalle 1", "Detalle 2" and so on.
            if (p > 0) it.Add(new ItemAuditoria("Licencia", linea[..p].Trim(), linea[(p + 1)..].Trim()));
            else it.Add(new ItemAuditoria("Licencia", "Detalle " + n++, linea));
        }
        return r;
    }

    /// <summary>
    /// Pregunta al propio driver que hará con el ticket justamente como el programa: nombre de papel, escala y el
    /// área que devuelve, y el área no imprimible al tamaño pedido. Así se comprueba si el papel pedido entra o no
    /// entra, qué márgenes corresponden (los del perfil), y se descubre cuándo el Oficio 216 × 330 mm no existe y la
    /// rutina cae al tamaño personalizado.
    /// </summary>
    private static void TicketReal(List<ItemAuditoria> it, string impresora, PerfilImpresion perfil)
    {
        // The label becomes the section name of every item this method adds, one section per
        // checked profile.
        var etiqueta = "Lo que acepta la impresora del perfil «" + perfil.Nombre + "»";
        try
        {
            using var servidor = new LocalPrintServer();
            // The queue collection is disposable too, so it is released when the method leaves.
            using var colas = servidor.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);
            // First throws when the printer is not found; the catch below turns that into an error
            // item. The queues that don't match are released at once.
            using var cola = colas.First(x => string.Equals(x.FullName, impresora, StringComparison.OrdinalIgnoreCase));
            foreach (var otra in colas) if (otra != cola) otra.Dispose();
            // Millimetres become 1/96-inch units. 216 × 330 mm gives about 816.4 × 1247.2, and the
            // 3 mm tolerance gives about 11.3 units.
            double w = Dip(perfil.PapelAnchoMm), h = Dip(perfil.PapelAltoMm), tol = Dip(3);

            // The user's ticket is used when the queue has one, and the default ticket otherwise;
            // this is the base that the driver merges into.
            var basico = cola.UserPrintTicket ?? cola.DefaultPrintTicket;
            // Only the portrait orientation is compared here, unlike `Soporta`. A named size
            // within tolerance in width and height is reused so the driver gets its own media
            // entry.
            var encontrado = cola.GetPrintCapabilities(basico).PageMediaSizeCapability
                                 ?.FirstOrDefault(m => m.Width is { } mw && m.Height is { } mh && Math.Abs(mw - w) <= tol && Math.Abs(mh - h) <= tol);
            // With no named match, a custom size is built from the exact millimetres. Portrait
            // orientation, 100 % scale and one copy are always requested.
            var pedido = new PrintTicket
            {
                PageMediaSize = encontrado ?? new PageMediaSize(w, h),
                PageOrientation = PageOrientation.Portrait,
                PageScalingFactor = 100,
                CopyCount = 1
            };
            // `MergeAndValidatePrintTicket` returns the settings the driver will really apply,
            // which may differ from those asked for.
            var real = cola.MergeAndValidatePrintTicket(basico, pedido).ValidatedPrintTicket;

            it.Add(new ItemAuditoria(etiqueta, "Papel pedido", $"{perfil.PapelAnchoMm:0.#} × {perfil.PapelAltoMm:0.#} mm"
                + (encontrado == null ? " (tamaño personalizado)" : $" ({encontrado.PageMediaSizeName})")));
            if (real.PageMediaSize?.Width is { } rw && real.PageMediaSize.Height is { } rh)
            {
                // The size check passes when the validated paper is within 3 mm of the request in
                // both width and height. For example, if the driver fell back to 216 × 356 mm,
                // this is false.
                bool entra = Math.Abs(rw - w) <= tol && Math.Abs(rh - h) <= tol;
                it.Add(new ItemAuditoria(etiqueta, "Papel que acepta el driver", $"{Mm(rw):0.#} × {Mm(rh):0.#} mm", entra));
            }
            else it.Add(new ItemAuditoria(etiqueta, "Papel que acepta el driver", "el driver no informa"));
            // A missing scale leaves the item neutral. Any reported value other than 100 is
            // flagged false.
            it.Add(new ItemAuditoria(etiqueta, "Escala", real.PageScalingFactor is { } esc ? $"{esc} %" : "el driver no informa (se asume 100 %)",
                real.PageScalingFactor.HasValue ? real.PageScalingFactor == 100 : null));
            // A missing orientation or portrait passes; landscape is flagged false.
            it.Add(new ItemAuditoria(etiqueta, "Orientación", real.PageOrientation?.ToString() ?? "?",
                real.PageOrientation is null or PageOrientation.Portrait));
            it.Add(new ItemAuditoria(etiqueta, "Doble cara automática", real.Duplexing?.ToString() ?? "?"));

            // El área no imprimible que devuelve el driver para el papel tal como quedó. Si es más grande que el
            // margen del perfil, el texto de la esquina cae ahí y el programa compensa hacia adentro.
            var area = cola.GetPrintCapabilities(real).PageImageableArea;
            if (area != null && real.PageMediaSize?.Width is { } ew && real.PageMediaSize.Height is { } eh)
            {
                // The left and top margins equal the imageable origin. The right and bottom
                // margins are what is left after origin plus extent: with width 816, origin 12 and
                // extent 792, the right margin is 12 units, about 3.2 mm.
                double nLeft = Mm(area.OriginWidth), nTop = Mm(area.OriginHeight);
                double nRight = Mm(ew - area.OriginWidth - area.ExtentWidth), nBottom = Mm(eh - area.OriginHeight - area.ExtentHeight);
                it.Add(new ItemAuditoria(etiqueta, "Área no imprimible (márgenes del driver)",
                    $"arriba {nTop:0.#} mm · abajo {nBottom:0.#} mm · izquierda {nLeft:0.#} mm · derecha {nRight:0.#} mm"));
                // Only the front left and top margins of the profile are compared with the
                // driver's margins.
                bool dentro = nLeft <= perfil.FrenteIzquierdoMm && nTop <= perfil.FrenteSuperiorMm;
                it.Add(new ItemAuditoria(etiqueta, "El texto queda dentro del área imprimible",
                    dentro ? "sí" : "NO: el margen del perfil es menor que el área no imprimible", dentro));
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a printer name that `First` cannot find, becomes one error
            // item flagged false.
            it.Add(new ItemAuditoria(etiqueta, "Error", "no se pudo consultar el driver: " + ex.Message, false));
        }
        // For example, 25.4 mm gives 96 units, and 96 units gives 25.4 mm back.
        static double Dip(double mm) => mm * 96.0 / 25.4;       // unidades del driver (96 por pulgada)
        static double Mm(double dip) => dip * 25.4 / 96.0;
    }

    private static void Estadistica(List<ItemAuditoria> it, ServicioDatos.EstadoBase? baseDatos)
    {
        // Each record is one month with its sheet, side, job, testimony, interlined and
        // calibration counts.
        var meses = Estadisticas.Leer();
        int hojasRegistro = meses.Sum(m => m.HojasProtocolo);
        // Without a database status the count from the escrituras is 0, so only the log counts.
        int hojasEscrituras = baseDatos?.HojasSegunEscrituras ?? 0;

        // With no monthly records and no sheets counted from escrituras, a single "no history"
        // item is written and nothing else.
        if (meses.Count == 0 && hojasEscrituras == 0)
        {
            it.Add(new ItemAuditoria("Estadística", "Historial", "No hay historial de impresión"));
            return;
        }

        // El registro es lo mas completo, pero parte de la versión 1.1.0: las impresiones anteriores solo se pueden
        // deducir de las escrituras. Se usa el mayor de los dos, y se avisa desde cuándo cuenta el registro.
        int hojas = Math.Max(hojasRegistro, hojasEscrituras);
        // Month keys are compared as text, so the smallest key is the earliest month when they use
        // the "yyyy-MM" form that `ParseExact` requires.
        var primera = meses.Count > 0 ? DateTime.ParseExact(meses.Min(m => m.Mes), "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) : (DateTime?)null;
        // An earlier first-printed date from the database replaces the start, cut back to the
        // first day of its month.
        if (baseDatos?.PrimeraImpresa is { } pi && (primera == null || pi < primera.Value)) primera = new DateTime(pi.Year, pi.Month, 1);
        var desde = primera ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // The month count includes both the first and the current month and is at least 1. From
        // March to May of the same year it is 0 × 12 + 5 − 3 + 1 = 3.
        int mesesConservados = Math.Max(1, (DateTime.Today.Year - desde.Year) * 12 + DateTime.Today.Month - desde.Month + 1);

        it.Add(new ItemAuditoria("Estadística", "Hojas de protocolo impresas desde el inicio", $"{hojas:N0} hoja(s) (desde {desde:MMMM yyyy})"));
        if (hojasEscrituras > 0)
            it.Add(new ItemAuditoria("Estadística", "Según las escrituras impresas", $"{hojasEscrituras:N0} hoja(s) en {baseDatos!.EscriturasImpresas:N0} escritura(s) impresa(s) o firmada(s)"));
        if (meses.Count > 0)
            it.Add(new ItemAuditoria("Estadística", "Según el registro de impresión",
                $"{hojasRegistro:N0} hoja(s) · {meses.Sum(m => m.CarasProtocolo):N0} cara(s) · {meses.Sum(m => m.TrabajosProtocolo):N0} impresión(es)"));
        // For example, 90 sheets over 3 months gives "30 hoja(s) por mes".
        it.Add(new ItemAuditoria("Estadística", "Promedio de hojas por mes", $"{(double)hojas / mesesConservados:0.#} hoja(s) por mes ({mesesConservados} mes(es) con datos)"));

        if (meses.Count > 0)
        {
            // El mes de mayor impresión y el de este mes / el anterior.
            var mayor = meses.OrderByDescending(m => m.HojasProtocolo).First();
            // The current month and the previous month are matched by their "yyyy-MM" key. A
            // missing month shows 0 sheets.
            var esteMes = meses.FirstOrDefault(m => m.Mes == DateTime.Today.ToString("yyyy-MM"));
            var anterior = meses.FirstOrDefault(m => m.Mes == DateTime.Today.AddMonths(-1).ToString("yyyy-MM"));
            it.Add(new ItemAuditoria("Estadística", "Este mes", $"{esteMes?.HojasProtocolo ?? 0} hoja(s)"));
            it.Add(new ItemAuditoria("Estadística", "Mes anterior", $"{anterior?.HojasProtocolo ?? 0} hoja(s)"));
            it.Add(new ItemAuditoria("Estadística", "Mes con más impresión", $"{NombreMes(mayor.Mes)}: {mayor.HojasProtocolo} hoja(s)"));
            it.Add(new ItemAuditoria("Estadística", "Testimonios / entrelineados / calibraciones",
                $"{meses.Sum(m => m.CarasTestimonio):N0} cara(s) de testimonio · {meses.Sum(m => m.CarasEntrelineado):N0} entrelineado(s) · {meses.Sum(m => m.Calibraciones):N0} calibración(es)"));
            // At most the 12 most recent months by key, newest first.
            foreach (var m in meses.OrderByDescending(x => x.Mes).Take(12))
                it.Add(new ItemAuditoria("Estadística", "Mes " + NombreMes(m.Mes), $"{m.HojasProtocolo} hoja(s) de protocolo · {m.CarasProtocolo} cara(s) · {m.CarasTestimonio} cara(s) de testimonio"));
        }
        // The month is rendered as its name and year in the current culture.
        string NombreMes(string mes) => DateTime.ParseExact(mes, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture).ToString("MMMM yyyy");
    }

    /// <summary>
    /// Lee la estructura del protocolo —tomos, escrituras, testimonios, índice y archivos de referencia— y la revisa
    /// con las mismas reglas con que el programa detecta "una inconsistencia en la estructura": la numeración
    /// consecutiva de los folios, las hojas de los tomos, los testimonios, los espacios en ejecución y los archivos
    /// que estaban dentro de la carpeta de la quincena.
    /// </summary>
    private static void EstructuraProtocolo(List<ItemAuditoria> it, IReadOnlyList<PerfilImpresion> perfiles)
    {
        try
        {
            // The async data calls are waited on synchronously, since this runs on the audit's own
            // thread.
            var libros = Servicios.Datos.LibrosAsync().GetAwaiter().GetResult();
            // Without any books, one failing item is added and the rest of the structure check is
            // skipped.
            if (libros.Count == 0) { it.Add(new ItemAuditoria("Estructura del protocolo", "Tomos", "No hay tomos registrados", false)); return; }
            // The lines per side come from the same profile choice as the checklist, and default
            // to 30 when there is no protocol profile.
            int renglones = (perfiles.FirstOrDefault(p => p.Tipo == TipoHoja.Protocolo && p.Predeterminado)
                             ?? perfiles.FirstOrDefault(p => p.Tipo == TipoHoja.Protocolo))?.RenglonesPorCara ?? 30;

            // Todas las escrituras de todos los tomos, para revisar la última de la notaría y los salvados.
            var todas = new List<(LibroProtocolo Libro, Escritura E)>();
            // Books are read in number order. Every escritura is kept together with its book for
            // the checks further down.
            foreach (var l in libros.OrderBy(x => x.Numero))
            {
                var esc = Servicios.Datos.EscriturasAsync(l.Id).GetAwaiter().GetResult();
                todas.AddRange(esc.Select(e => (l, e)));
                // The used folios are the highest `FolioFin` among the book's escrituras, or 0 if
                // none has one. `quedan` never goes below 0.
                int usadas = esc.Where(e => e.FolioFin.HasValue).Select(e => e.FolioFin!.Value).DefaultIfEmpty(0).Max();
                int quedan = Math.Max(0, l.TotalHojas - usadas);
                // Only an open book whose due date is before today counts as expired.
                bool vencido = l.Estado == EstadoLibro.Abierto && l.FechaVencimiento is { } v && v.Date < DateTime.Today;
                it.Add(new ItemAuditoria("Estructura del protocolo", $"Tomo {l.Numero}",
                    $"{(l.Estado == EstadoLibro.Abierto ? "Abierto" : "Cerrado")} · apertura {l.FechaApertura:dd/MM/yyyy}"
                    + (l.FechaVencimiento is { } v2 ? $" · vence {v2:dd/MM/yyyy}" : "")
                    + $" · {esc.Count} escritura(s) · folios usados {usadas} de {l.TotalHojas} (quedan {quedan})"
                    + (l.Notario is { } nl ? $" · {nl.Nombre}" : "") + (vencido ? " · VENCIDO" : ""),
                    l.Estado == EstadoLibro.Cerrado ? null : (bool?)(!vencido && quedan > 10)));
            }
            // Books without any escritura stop the check here, after the per-book lines.
            if (todas.Count == 0) { it.Add(new ItemAuditoria("Estructura del protocolo", "Escrituras", "Todavía no hay escrituras")); return; }

            // The current book is the open one with the highest number; with no open book, it is
            // the highest-numbered book.
            var libroActual = libros.Where(l => l.Estado == EstadoLibro.Abierto).OrderByDescending(l => l.Numero).FirstOrDefault()
                              ?? libros.OrderByDescending(l => l.Numero).First();
            var delTomo = todas.Where(x => x.Libro.Id == libroActual.Id).Select(x => x.E).ToList();
            // The latest escritura is the one with the highest `Numero` in the current book.
            var ultima = delTomo.OrderByDescending(e => e.Numero).FirstOrDefault();
            if (ultima != null)
            {
                it.Add(new ItemAuditoria("Estructura del protocolo", "Última escritura",
                    $"N.° {ultima.Numero} · tomo {libroActual.Numero} · {ultima.Fecha:dd/MM/yyyy HH:mm} · {ultima.Acto} · " +
                    $"folios {(string.IsNullOrWhiteSpace(ultima.FoliosTexto) ? "sin asignar" : ultima.FoliosTexto)} · {ultima.Estado}"));
                // `Revisar` returns the differences between this escritura and what the book's
                // other escrituras imply; an empty list means it matches.
                var dif = RevisionEstructura.Revisar(ultima, libroActual, delTomo, renglones);
                it.Add(new ItemAuditoria("Estructura del protocolo", "Revisión de la última escritura",
                    dif.Count == 0 ? "Coincide con la escritura anterior" : $"{dif.Count} dato(s) distinto(s): " + string.Join("; ", dif.Select(d => $"{d.Seccion} › {d.Campo}: {d.Actual} (debería: {d.Esperado})")),
                    dif.Count == 0));
            }

            // Escrituras sin revisar, del tomo actual (las que tienen diferencias).
            var sinRevisar = delTomo.Where(e => RevisionEstructura.Revisar(e, libroActual, delTomo, renglones).Count > 0).Select(e => e.Numero).OrderBy(n => n).ToList();
            it.Add(new ItemAuditoria("Estructura del protocolo", $"Escrituras por revisar (tomo {libroActual.Numero})",
                sinRevisar.Count == 0 ? "Ninguna" : $"{sinRevisar.Count}: N.° " + string.Join(", ", sinRevisar.Take(20)) + (sinRevisar.Count > 20 ? "…" : ""),
                sinRevisar.Count == 0));
            var escrituras = todas.Select(x => x.E).ToList();
            // Every value of the state enum is listed, including those with zero, counted across
            // all books.
            it.Add(new ItemAuditoria("Estructura del protocolo", "Escrituras por estado",
                string.Join(" · ", Enum.GetValues<EstadoEscritura>().Select(s => $"{s}: {todas.Count(x => x.E.Estado == s)}"))));

            // Clientes (otorgantes) con cédula o número de identificación.
            var otorgantes = escrituras.SelectMany(e => AuditoriaTecnica.Lineas(e.Otorgantes)).ToList();
            // A line counts as having an ID when it contains a digit, then at least six digits,
            // hyphens or spaces, then a digit. "12345678" matches, while "1234567" does not.
            int sinCedula = otorgantes.Count(o => !System.Text.RegularExpressions.Regex.IsMatch(o, @"\d[\d\- ]{6,}\d"));
            int sinOtorgantes = escrituras.Count(e => string.IsNullOrWhiteSpace(e.Otorgantes));
            it.Add(new ItemAuditoria("Estructura del protocolo", "Clientes (otorgantes)",
                $"{otorgantes.Count} registrado(s) · {sinCedula} sin número de cédula · {sinOtorgantes} escritura(s) sin otorgantes",
                sinOtorgantes == 0 && sinCedula == 0));

            // Testimonios.
            var conTestimonio = escrituras.Where(e => e.TestimoniosExpedidos > 0).ToList();
            // The latest testimony is the escritura with the most recent testimony date among
            // those that issued any.
            var ultimoTest = conTestimonio.Where(e => e.FechaUltimoTestimonio != null).OrderByDescending(e => e.FechaUltimoTestimonio).FirstOrDefault();
            it.Add(new ItemAuditoria("Estructura del protocolo", "Testimonios",
                conTestimonio.Count == 0 ? "No hay testimonios registrados"
                                         : $"{conTestimonio.Sum(e => e.TestimoniosExpedidos)} expedido(s) en {conTestimonio.Count} escritura(s)" +
                                           (ultimoTest != null ? $" · último: escritura N.° {ultimoTest.Numero} el {ultimoTest.FechaUltimoTestimonio:dd/MM/yyyy}" : "")));

            // Índice de quincenas.
            var quincenaActual = RevisionEstructura.Quincena(DateTime.Today);
            var enQuincena = delTomo.Where(e => e.Fecha.Date >= quincenaActual.Inicio && e.Fecha.Date <= quincenaActual.Fin).ToList();
            it.Add(new ItemAuditoria("Estructura del protocolo", "Índice de la quincena actual",
                $"{RevisionEstructura.NombreQuincena(DateTime.Today)}: {enQuincena.Count} escritura(s), {enQuincena.Count(e => e.IndiceRemitido)} remitida(s)"));
            // Pending indexes are escrituras not yet sent and dated before the current half-month.
            // They are grouped by half-month start, oldest first, and at most 8 groups are named.
            var pendientesIndice = delTomo.Where(e => !e.IndiceRemitido && e.Fecha.Date < quincenaActual.Inicio)
                .GroupBy(e => RevisionEstructura.Quincena(e.Fecha).Inicio).OrderBy(g => g.Key).ToList();
            it.Add(new ItemAuditoria("Estructura del protocolo", "Índices pendientes de quincenas anteriores",
                pendientesIndice.Count == 0 ? "Ninguno" : string.Join("; ", pendientesIndice.Take(8).Select(g => $"{RevisionEstructura.NombreQuincena(g.Key)}: {g.Count()} escritura(s)"))
                    + (pendientesIndice.Count > 8 ? $"; y {pendientesIndice.Count - 8} quincena(s) más" : ""),
                pendientesIndice.Count == 0));
            // `DefaultIfEmpty` yields one null when no escritura has a send date, so `Max` is null
            // and the "none" text is shown.
            var ultimaRemision = delTomo.Where(e => e.FechaRemisionIndice != null).Select(e => e.FechaRemisionIndice).DefaultIfEmpty().Max();
            it.Add(new ItemAuditoria("Estructura del protocolo", "Última remisión de índice",
                ultimaRemision is { } ur ? $"{ur:dd/MM/yyyy}" : "No se ha registrado ninguna remisión"));

            // Archivos de referencia de las escrituras.
            int conReferencia = 0, faltan = 0;
            // Reference files are counted across all books. Each one is resolved to a path through
            // `ServicioBackup.ResolverReferencia` using the escritura's id.
            foreach (var e in todas.Select(x => x.E))
                foreach (var arch in AuditoriaTecnica.Lineas(e.ArchivosReferencia))
                {
                    conReferencia++;
                    if (!File.Exists(ServicioBackup.ResolverReferencia(arch, e.Id))) faltan++;
                }
            // Neutral when there are no references, true when all are found, and false when any is
            // missing.
            it.Add(new ItemAuditoria("Estructura del protocolo", "Archivos de referencia",
                conReferencia == 0 ? "No hay archivos de referencia" : $"{conReferencia} archivo(s) en {todas.Count(x => AuditoriaTecnica.Lineas(x.E.ArchivosReferencia).Count > 0)} escritura(s)"
                    + (faltan > 0 ? $" · {faltan} NO ENCONTRADO(S)" : " · todos presentes"),
                conReferencia == 0 ? (bool?)null : faltan == 0));

            // Observaciones de salvados y razones registradas.
            int conSalvado = todas.Count(x => !string.IsNullOrWhiteSpace(x.E.Salvados));
            int conNotas = todas.Count(x => !string.IsNullOrWhiteSpace(x.E.Notas));
            // Counts escrituras whose salvados or notes field has any non-blank text.
            it.Add(new ItemAuditoria("Estructura del protocolo", "Correcciones",
                $"{conSalvado} escritura(s) con salvados · {conNotas} con notas o razones"));
        }
        catch (Exception ex)
        {
            // One error item replaces the remaining checks; items added before the failure stay in
            // the list.
            it.Add(new ItemAuditoria("Estructura del protocolo", "Error", "No se pudo leer la estructura del protocolo: " + ex.Message, false));
        }
    }

    /// <summary>Renglones de un campo multilínea (otorgantes, archivos de referencia…).</summary>
    internal static List<string> Lineas(string? s) =>
        (s ?? "").Replace("\r\n", "\n").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    // --- Red e internet ----------------------------------------------------
    private static void Red(List<ItemAuditoria> it)
    {
        // The machine name is repeated here so the network section can be read on its own.
        it.Add(new ItemAuditoria("Red e internet", "Nombre del equipo", Environment.MachineName));

        // Red Wi-Fi a la que está conectado.
        try
        {
            // The command's output is captured instead of shown, and no console window is opened.
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", "wlan show interfaces") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi)!;
            // The output is read to the end before waiting, so the child process never blocks on a
            // full pipe. The 5-second wait only bounds the exit after that.
            string salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            // A line matches when its label before the first colon equals the key exactly,
            // ignoring case. Splitting into at most two parts keeps any colons that are part of
            // the value.
            string? Campo(string clave) => salida.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith(clave, StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Split(':', 2)).Where(x => x.Length == 2 && x[0].Trim().Equals(clave, StringComparison.OrdinalIgnoreCase)).Select(x => x[1].Trim()).FirstOrDefault();
            var ssid = Campo("SSID");
            if (!string.IsNullOrWhiteSpace(ssid))
            {
                it.Add(new ItemAuditoria("Red e internet", "Red Wi-Fi conectada", ssid));
                // The signal is the value of the first "label: value" line that ends in "%". For
                // example, a line ending in ": 85%" gives "85%".
                var senal = salida.Split('\n').Select(l => l.Trim()).Where(l => l.Contains(':') && l.EndsWith("%")).Select(l => l.Split(':', 2)[1].Trim()).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(senal)) it.Add(new ItemAuditoria("Red e internet", "Señal Wi-Fi", senal));
            }
            else if (salida.Contains("ubicaci", StringComparison.OrdinalIgnoreCase) || salida.Contains("location", StringComparison.OrdinalIgnoreCase))
                it.Add(new ItemAuditoria("Red e internet", "Red Wi-Fi conectada", "Windows no deja leer el nombre: active «Ubicación» en Configuración › Privacidad"));
            else it.Add(new ItemAuditoria("Red e internet", "Red Wi-Fi conectada", "no está conectado por Wi-Fi (o el equipo no tiene Wi-Fi)"));
        }
        catch { it.Add(new ItemAuditoria("Red e internet", "Red Wi-Fi conectada", "no se pudo consultar")); }

        // Interfaces con dirección IP.
        try
        {
            // Only interfaces that are up count, leaving out loopback and tunnel adapters.
            var ifaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                    && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                    && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel).ToList();
            // No active connection flags the item false; any count above zero passes.
            it.Add(new ItemAuditoria("Red e internet", "Conexiones de red activas", ifaces.Count.ToString(), ifaces.Count > 0));
            foreach (var i in ifaces)
            {
                var ipp = i.GetIPProperties();
                var ips = ipp.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.Address.ToString());
                // Only IPv4 addresses and DNS servers are shown, and an unspecified gateway is
                // dropped. With no gateway left, "-" is shown.
                var gw = ipp.GatewayAddresses.Select(g => g.Address.ToString()).Where(g => g != "0.0.0.0");
                var dns = ipp.DnsAddresses.Where(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(d => d.ToString());
                string tipo = i.NetworkInterfaceType switch { System.Net.NetworkInformation.NetworkInterfaceType.Ethernet => "Cable (Ethernet)", System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 => "Wi-Fi", _ => i.NetworkInterfaceType.ToString() };
                // `Speed` is in bits per second, so dividing by 1,000,000 gives whole Mbps;
                // 100,000,000 becomes 100.
                it.Add(new ItemAuditoria("Red e internet", $"{tipo}: {i.Name}", $"IP {string.Join(", ", ips)} · puerta de enlace {(gw.Any() ? string.Join(", ", gw) : "-")} · DNS {string.Join(", ", dns)} · {i.Speed / 1_000_000} Mbps"));
            }
        }
        catch { }

        // Internet propiamente dicho: pedir una pagina de comprobacion (la misma que usa Windows).
        bool inet = false;
        string inetDetalle;
        try
        {
            // The 6-second timeout keeps the audit from hanging when the network does not answer.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var inicio = DateTime.Now;
            // The Windows connectivity-check page is requested synchronously. Only a reply that
            // contains its known marker text counts as real internet access; any other reply is
            // treated as a network without way out.
            var respuesta = http.GetStringAsync("http://www.msftconnecttest.com/connecttest.txt").GetAwaiter().GetResult();
            inet = respuesta.Contains("Microsoft Connect Test", StringComparison.OrdinalIgnoreCase);
            inetDetalle = inet ? $"SÍ hay conexión a internet (respuesta en {(DateTime.Now - inicio).TotalMilliseconds:0} ms)"
                               : "conectado a una red, pero sin salida real a internet (¿portal de inicio de sesión?)";
        }
        catch (Exception ex)
        {
            // After a failed request, Windows' network availability separates "there is a network
            // but nothing answers" from "no network at all".
            inetDetalle = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()
                ? "NO hay internet: hay red, pero no responde (" + ex.GetType().Name + ")"
                : "NO hay internet: el equipo no está conectado a ninguna red";
        }
        // The internet item passes only when the marker text was received.
        it.Add(new ItemAuditoria("Red e internet", "Conexión a internet", inetDetalle, inet));
    }

    /// <summary>La impresora acepta un tamaño de hoja (±3 mm) según su lista de tamaños.</summary>
    private static bool Soporta(List<(double w, double h)> tamanos, double w, double h) =>
        tamanos.Any(t => (Math.Abs(t.w - w) <= 3 && Math.Abs(t.h - h) <= 3) || (Math.Abs(t.w - h) <= 3 && Math.Abs(t.h - w) <= 3));

    /// <summary>
    /// Marca, versión, rutas y datos del driver de una impresora: se leen del registro de Windows (la cola de
    /// impresión guarda el nombre del driver, por ejemplo «EPSON L5750 Series»), y la ruta registrada se lleva a la
    /// carpeta real del archivo. La plataforma de la cola determina dónde está su registro: «Windows x64», «Windows
    /// NT x86» o «Windows ARM64», o el equipo no reconoce el driver como propio del sistema.
    /// </summary>
    private static (string marca, string version, string ruta, string config, string inf) DatosDriver(string driver)
    {
        // With no driver name there is nothing to look up, so placeholders are returned.
        if (string.IsNullOrEmpty(driver)) return ("?", "?", "?", "", "");
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // Three platforms and two driver types are tried in this order. The first registry key
        // that exists is used.
        foreach (var (plataforma, carpeta) in new[] { ("Windows x64", "x64"), ("Windows NT x86", "W32X86"), ("Windows ARM64", "ARM64") })
        {
            foreach (var version in new[] { "Version-3", "Version-4" })
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Control\Print\Environments\{plataforma}\Drivers\{version}\{driver}");
                if (k == null) continue;
                string Val(string n) => k.GetValue(n)?.ToString() ?? "";
                // Algunos drivers (EPSON) guardan la ruta relativa a la carpeta del tipo del driver: se completa.
                var dir = Path.Combine(system, "spool", "drivers", carpeta, version == "Version-3" ? "3" : "4");
                // Absolute paths are kept as they are. An empty value stays empty so the caller
                // can skip the item.
                string Ruta(string archivo) => string.IsNullOrEmpty(archivo) ? "" : (Path.IsPathRooted(archivo) ? archivo : Path.Combine(dir, archivo));
                object? v = k.GetValue("DriverVersion");
                string ver = v is long l ? $"{(l >> 48) & 0xFFFF}.{(l >> 32) & 0xFFFF}.{(l >> 16) & 0xFFFF}.{l & 0xFFFF}" : v?.ToString() ?? "?";
                return (Val("Manufacturer") is { Length: > 0 } m ? m : "?",
                        $"{ver} ({version.Replace("Version-", "tipo ")}, {plataforma})",
                        Ruta(Val("Driver")), Ruta(Val("Configuration File")), Val("InfPath"));
            }
        }
        // Reached only when none of the six registry paths exists for this driver name.
        return ("?", "?", "no encontrado en el registro", "", "");
    }

    // --- Auditoría mensual ---------------------------------------------

    public static string Carpeta => Path.Combine(RutasApp.CarpetaDatos, "auditorias");

    /// <summary>
    /// One file per month, named after `r.Mes`. Saving the same month again overwrites it, and
    /// write errors are ignored.
    /// </summary>
    public static void GuardarMes(ResultadoAuditoria r)
    {
        try
        {
            Directory.CreateDirectory(Carpeta);
            File.WriteAllText(Path.Combine(Carpeta, "auditoria-" + r.Mes + ".json"), System.Text.Json.JsonSerializer.Serialize(r, Json));
        }
        catch { }
    }

    /// <summary>La auditoría guardada del mes anterior al indicado (la más reciente que sea de antes), o null.</summary>
    public static ResultadoAuditoria? MesAnterior(DateTime fecha)
    {
        try
        {
            if (!Directory.Exists(Carpeta)) return null;
            // The cutoff uses the "yyyy-MM" form, so the ordinal comparison below picks only files
            // whose month text sorts before it.
            string actual = fecha.ToString("yyyy-MM");
            // The newest earlier month is chosen: keys sort descending, and for example any month
            // of last year sorts below every month of this year.
            var archivo = Directory.GetFiles(Carpeta, "auditoria-*.json")
                .Select(f => (f, mes: Path.GetFileNameWithoutExtension(f).Replace("auditoria-", "")))
                .Where(x => string.CompareOrdinal(x.mes, actual) < 0)
                .OrderByDescending(x => x.mes).Select(x => x.f).FirstOrDefault();
            // Reading uses the default serializer options. The shared options only add
            // indentation, so property names match. Any read or parse error returns null.
            return archivo == null ? null : JsonSerializer.Deserialize<ResultadoAuditoria>(File.ReadAllText(archivo));
        }
        catch { return null; }
    }

    /// <summary>
    /// Only indentation is set, which keeps the saved monthly files readable.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Items que de un mes a otro SIEMPRE cambian (tiempo, espacio libre, errores del último mes…): no se marcan como cambios.</summary>
    private static bool Variable(ItemAuditoria i) =>
        seccionesVariables.Contains(i.Seccion) || i.Clave is "Base de datos" or "Último backup" or "Espacio libre en disco" or "Memoria RAM"
            or "Fecha de la última actualización" or "Archivo del último backup" or "Backups guardados" or "Backups con error (último mes)" or "Restauraciones"
            || i.Seccion.StartsWith("Impresora", StringComparison.Ordinal) && (i.Clave is "Estado" or "Trabajos en cola" or "Alertas de la impresora" || i.Clave.StartsWith("Trabajo #", StringComparison.Ordinal))
            || i.Clave.StartsWith("Detalle", StringComparison.Ordinal);
    /// <summary>
    /// Whole sections whose content changes by nature are left out of the month-to-month diff.
    /// </summary>
    private static readonly string[] seccionesVariables = ["Errores recientes (último mes)", "Historial de impresiones (último mes)", "Fecha, hora y zona horaria", "Base de datos", "Red e internet", "Estadística", "Estructura del protocolo"];

    /// <summary>
    /// Compara la auditoría de ahora con la del mes anterior. De aquí sale la parte "calculada" que faltaba del
    /// «cierre mensual»: lo que cambió respecto al mes pasado. Lo que es normal que cambie cada mes (hojas impresas,
    /// errores, tiempo, espacio libre) se excluye, para que la lista muestre solo lo distinto y sirva para ver los
    /// problemas que se solucionan durante el mes.
    /// </summary>
    public static List<CambioAuditoria> Comparar(ResultadoAuditoria? antes, ResultadoAuditoria ahora)
    {
        var cambios = new List<CambioAuditoria>();
        // Without an earlier audit there is nothing to compare, so the list is empty.
        if (antes == null) return cambios;

        static bool Esencial(ItemAuditoria i) => !Variable(i);
        // Items are keyed by section and key. If a key appears twice, only the first value is
        // kept.
        var previos = antes.Items.Where(Esencial).GroupBy(i => (i.Seccion, i.Clave)).ToDictionary(g => g.Key, g => g.First().Valor);
        var actuales = ahora.Items.Where(Esencial).GroupBy(i => (i.Seccion, i.Clave)).ToDictionary(g => g.Key, g => g.First().Valor);

        foreach (var (k, v) in actuales)
        {
            // Keys new this month are shown as "(no existía)", and values that differ as written
            // text as "before → now".
            if (!previos.TryGetValue(k, out var previo)) cambios.Add(new CambioAuditoria(k.Seccion, k.Clave, "(no existía)", v));
            else if (previo != v) cambios.Add(new CambioAuditoria(k.Seccion, k.Clave, previo, v));
        }
        // Keys present last month but missing now are shown as "(ya no existe)".
        foreach (var (k, v) in previos)
            if (!actuales.ContainsKey(k)) cambios.Add(new CambioAuditoria(k.Seccion, k.Clave, v, "(ya no existe)"));
        return cambios;
    }

    /// <summary>Genera el PDF de la auditoría técnica mensual (mes actual + cambios + mes anterior).</summary>
    public static void ExportarPdf(string ruta, ResultadoAuditoria actual, ResultadoAuditoria? anterior)
    {
        // Missing network or installation items print as "?", so the header lines are complete
        // even for an older saved audit.
        string Dato(string clave) => actual.Items.FirstOrDefault(i => i.Seccion == "Red e internet" && i.Clave == clave)?.Valor ?? "?";
        string DatoIR(string clave) => actual.Items.FirstOrDefault(i => i.Seccion == "Instalación y restauraciones" && i.Clave == clave)?.Valor ?? "?";
        var pdf = new PdfSimple();
        pdf.Titulo("Auditoría técnica — Nuevo Protocolo");
        pdf.Texto("EQUIPO: " + actual.Equipo, 12, true);
        pdf.Texto("Red Wi-Fi: " + Dato("Red Wi-Fi conectada") + "   ·   Internet: " + Dato("Conexión a internet"), 9.5);
        pdf.Texto("Instalado: " + DatoIR("Fecha de instalación") + "   ·   Restauraciones: " + DatoIR("Restauraciones"), 9.5);
        pdf.Texto($"Generada: {actual.Fecha:dd/MM/yyyy HH:mm}   ·   Mes: {actual.Mes}", 9.5);
        // The last argument picks one color for a passing result and another for a failing one.
        pdf.Texto(actual.CumpleRequisitos ? "RESULTADO: el equipo CUMPLE con todos los requisitos previos para que el sistema funcione."
                                          : "RESULTADO: el equipo NO cumple con todos los requisitos previos (ver los marcados con [FALTA]).",
            10.5, true, 0, actual.CumpleRequisitos ? (0.05, 0.5, 0.25) : (0.8, 0.1, 0.12));

        // Only an Ok of exactly true gets the passing color; a neutral or false backup item uses
        // the failing one.
        var ultimoBackup = actual.Items.FirstOrDefault(i => i.Seccion == "Backup" && i.Clave == "Último backup");
        if (ultimoBackup != null)
            pdf.Texto("ÚLTIMO BACKUP: " + ultimoBackup.Valor, 10.5, true, 0,
                ultimoBackup.Ok == true ? (0.05, 0.5, 0.25) : (0.8, 0.1, 0.12));

        // With no previous audit, `Comparar` returns an empty list and the subtitle explains why.
        var cambios = Comparar(anterior, actual);
        pdf.Subtitulo(anterior == null ? "Cambios respecto al mes anterior: no hay una auditoría de meses anteriores guardada"
                                       : $"Cambios respecto a {anterior.Mes} (auditoría del {anterior.Fecha:dd/MM/yyyy})", (0.75, 0.35, 0));
        // "Sin cambios." is written only when a previous month exists and nothing differs.
        if (anterior != null && cambios.Count == 0) pdf.Texto("Sin cambios.", 9.5, false, 8);
        foreach (var c in cambios) pdf.Texto($"• {c.Seccion} › {c.Clave}: «{c.Antes}» → «{c.Ahora}»", 9.5, false, 8, (0.6, 0.3, 0));

        // The full current month comes first, then the previous month in full for side-by-side
        // reading.
        Seccionar(pdf, actual, "MES ACTUAL (" + actual.Mes + ")");
        if (anterior != null) Seccionar(pdf, anterior, "MES ANTERIOR (" + anterior.Mes + ") — para comparar");

        pdf.Guardar(ruta);
    }

    private static void Seccionar(PdfSimple pdf, ResultadoAuditoria r, string titulo)
    {
        pdf.Titulo(titulo);
        // `GroupBy` keeps sections in the order they first appear, so the checklist that
        // `Escanear` put at the front is printed first.
        foreach (var g in r.Items.GroupBy(i => i.Seccion))
        {
            pdf.Subtitulo(g.Key);
            // Each item's Ok flag is passed along so the PDF can mark failing lines.
            foreach (var i in g) pdf.Dato(i.Clave, i.Valor, i.Ok);
        }
    }
}
