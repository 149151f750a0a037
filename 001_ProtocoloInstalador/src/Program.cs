/*
 * Wrapper installer entry point. If no installation is found, it extracts the embedded Setup.exe
 * to a temp file, runs it and returns its exit code. Otherwise it shows FormOpciones. Reinstall
 * closes the running app, backs up data files from the installation folder and runs the setup.
 * Uninstall confirms, closes the app, backs up, runs the recorded uninstall command, polls until
 * the installation is gone and optionally deletes the data folder. Exit codes are 0 for success or
 * cancellation, 1 for an unexpected error, 2 when the uninstall cannot be confirmed, or the
 * setup's own code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Protocolo.Instalador;

internal static class Program
{
    internal const string Titulo = "Nuevo Protocolo — Instalador";
    private const string NombreApp = "Nuevo Protocolo";
    private const string IdPaquete = "NuevoProtocolo";
    private const string ExeApp = "NuevoProtocolo";

    private static string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Backups go here, outside the installation folder, and this folder is what the final delete
    /// prompt removes.
    /// </summary>
    private static string CarpetaDatos =>
        Path.Combine(LocalAppData, "TaldeVo", "NuevoProtocolo");

    /// <summary>
    /// Source folder for the data backup, and also the fallback location where Buscar looks for
    /// Update.exe.
    /// </summary>
    private static string CarpetaInstalacion => Path.Combine(LocalAppData, IdPaquete);

    /// <summary>
    /// Windows Forms dialogs require a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            // Null means neither a matching Uninstall registry entry with an existing executable
            // nor Update.exe was found, so a fresh install runs.
            var inst = Instalacion.Buscar(IdPaquete, NombreApp, CarpetaInstalacion);
            if (inst == null)
            {
                return EjecutarSetup();
            }

            // Ya está instalado: preguntar qué hacer.
            using var form = new FormOpciones(inst, VersionInstalador());
            // The return value is ignored; the choice comes from form.Opcion, which stays Cancelar
            // if the window is closed.
            form.ShowDialog();
            switch (form.Opcion)
            {
                case Opcion.Reinstalar:
                    return Reinstalar();
                case Opcion.Desinstalar:
                    return Desinstalar(inst);
                default:
                    return 0; // Cancelar
            }
        }
        catch (OperationCanceledException)
        {
            // Raised by RespaldarDatos when the user declines to continue after a failed backup;
            // this exits quietly with 0.
            return 0; // el usuario canceló
        }
        catch (Exception ex)
        {
            // Any other failure, including a missing embedded Setup.exe, is shown to the user and
            // gives exit code 1.
            MessageBox.Show(
                "Ocurrió un error:\n\n" + ex.Message,
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    internal static string VersionInstalador()
    {
        // An informational version such as "1.4.2+abc123" becomes "1.4.2". Without the attribute
        // the result is "", and FormOpciones then omits the new-version sentence.
        var info = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        // El informational puede traer el SHA del commit tras '+': nos quedamos con la versión.
        return info.Split('+')[0];
    }

    // ---- Acciones --------------------------------------------------------

    private static int Reinstalar()
    {
        // Files cannot be replaced while the app runs; if the user cancels, the setup is skipped
        // and 0 is returned.
        if (!CerrarAppSiEstaAbierta())
        {
            return 0;
        }
        RespaldarDatos();
        return EjecutarSetup();
    }

    private static int Desinstalar(Instalacion inst)
    {
        // The default button is No, so pressing Enter does not uninstall.
        var resp = MessageBox.Show(
            "¿Desea desinstalar Nuevo Protocolo de este equipo?\n\n" +
            "Sus escrituras, libros, configuración y licencia se conservan, por si vuelve a instalarlo.",
            Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (resp != DialogResult.Yes)
        {
            return 0;
        }
        if (!CerrarAppSiEstaAbierta())
        {
            return 0;
        }

        // Copies must reach the data folder before the uninstall command runs against the
        // installation folder.
        RespaldarDatos();

        // Lanzar la desinstalación y esperar a que termine.
        var (ejec, args) = inst.ComandoDesinstalar();
        var psi = new ProcessStartInfo(ejec, args) { UseShellExecute = false };
        using (var p = Process.Start(psi))
        {
            // If Start returns no process, nothing is awaited and the polling below decides the
            // outcome.
            p?.WaitForExit();
        }

        // Confirmar que se quitó.
        var quitado = false;
        // Polls up to 20 times at 500 ms, about 10 seconds, until Buscar finds neither a registry
        // entry nor Update.exe.
        for (int i = 0; i < 20; i++)
        {
            quitado = Instalacion.Buscar(IdPaquete, NombreApp, CarpetaInstalacion) == null;
            if (quitado)
            {
                break;
            }
            System.Threading.Thread.Sleep(500);
        }
        if (!quitado)
        {
            MessageBox.Show(
                "No se pudo completar la desinstalación.\n" +
                "Puede quitarlo desde Configuración › Aplicaciones › Nuevo Protocolo.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }

        var borrar = MessageBox.Show(
            "Nuevo Protocolo se desinstaló.\n\n" +
            "¿Desea borrar TAMBIÉN sus datos (escrituras, libros, configuración y licencia)?\n\n" +
            "Esto no se puede deshacer. Si piensa volver a instalarlo, elija «No».",
            Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (borrar == DialogResult.Yes)
        {
            try
            {
                if (Directory.Exists(CarpetaDatos))
                {
                    Directory.Delete(CarpetaDatos, recursive: true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No se pudieron borrar los datos:\n" + ex.Message +
                    "\n\nCarpeta: " + CarpetaDatos,
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // A failed delete is reported but still counts as a completed uninstall.
                return 0;
            }
            MessageBox.Show("Listo. Se borraron también los datos.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            MessageBox.Show(
                "Listo. Sus datos quedaron guardados en:\n" + CarpetaDatos,
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        return 0;
    }

    // ---- Mecánica --------------------------------------------------------

    private static readonly string[] ArchivosDeDatos =
    {
        "protocolo.db", "protocolo.db-wal", "protocolo.db-shm",
        "licencia.json", "licencia.fecha"
    };

    /// Copia la base y la licencia a la carpeta de respaldo (sin sobrescribir lo ya guardado).
    private static void RespaldarDatos()
    {
        // Nothing is overwritten. If protocolo.db is already backed up, its -wal and -shm files
        // are skipped too, so a newer journal is not mixed with an older database. The license
        // files are copied only while absent.
        try
        {
            Directory.CreateDirectory(CarpetaDatos);
            var yaRespaldado = File.Exists(Path.Combine(CarpetaDatos, "protocolo.db"));
            foreach (var nombre in ArchivosDeDatos)
            {
                var origen = Path.Combine(CarpetaInstalacion, nombre);
                var destino = Path.Combine(CarpetaDatos, nombre);
                if (File.Exists(origen) && !File.Exists(destino))
                {
                    if (yaRespaldado && nombre.StartsWith("protocolo.db", StringComparison.Ordinal))
                    {
                        continue; // no pisar la base ya respaldada
                    }
                    File.Copy(origen, destino);
                }
            }
        }
        catch (Exception ex)
        {
            var r = MessageBox.Show(
                "No se pudo respaldar la base de datos:\n" + ex.Message +
                "\n\n¿Continuar de todos modos?",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes)
            {
                // This propagates to Main, which ends with exit code 0 and runs no setup or
                // uninstall.
                throw new OperationCanceledException("Operación cancelada.");
            }
        }
    }

    /// Si la app está abierta, pide cerrarla y espera a que se cierre. False si se canceló.
    private static bool CerrarAppSiEstaAbierta()
    {
        // Each pass lists processes by name; Retry checks again, while Cancel or closing the box
        // returns false. The Process objects are disposed on every pass.
        while (true)
        {
            Process[] abiertas = Process.GetProcessesByName(ExeApp);
            if (abiertas.Length == 0)
            {
                return true;
            }
            var r = MessageBox.Show(
                $"{NombreApp} está abierto.\n\nGuarde su trabajo, ciérrelo y presione «Reintentar».",
                Titulo, MessageBoxButtons.RetryCancel, MessageBoxIcon.Information);
            foreach (var p in abiertas)
            {
                p.Dispose();
            }
            if (r != DialogResult.Retry)
            {
                return false;
            }
        }
    }

    /// Extrae el Setup.exe incrustado y lo ejecuta.
    private static int EjecutarSetup()
    {
        // The 8 hex characters from a GUID give each run its own temp file name.
        var temp = Path.Combine(Path.GetTempPath(), "NuevoProtocolo-Setup-" +
                                Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
        // A missing resource throws here; Main shows the message and returns 1.
        using (var recurso = Assembly.GetExecutingAssembly().GetManifestResourceStream("Setup.exe")
               ?? throw new InvalidOperationException(
                   "Este instalador está incompleto (no trae Setup.exe)."))
        using (var f = File.Create(temp))
        {
            // The using blocks close the file before it is started, so the new process can open
            // it.
            recurso.CopyTo(f);
        }

        try
        {
            var psi = new ProcessStartInfo(temp) { UseShellExecute = false };
            using var p = Process.Start(psi);
            p.WaitForExit();
            return p.ExitCode;
        }
        finally
        {
            // Deletion is best effort; a failure is ignored so the setup's exit code is still
            // returned.
            try { File.Delete(temp); } catch { /* no bloquear */ }
        }
    }
}
