using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Protocolo.App.Tests;

/// RutasApp reads LocalApplicationData (XDG_DATA_HOME on Linux) on every call, and the App keeps
/// its licence, backups, logs and records there. Before any test runs it points at a temporary
/// folder, so no test reaches the user's real folders. The variable is process-wide, so the
/// assembly runs its tests one at a time and each test takes a folder of its own.
internal static class Entorno
{
    public static readonly string Raiz = Directory.CreateTempSubdirectory("protocolo-app-tests-").FullName;

    [ModuleInitializer]
    internal static void Iniciar()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Raiz);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Raiz, true); } catch (IOException) { } };
    }

    /// A fresh, empty LocalApplicationData for the calling test; returns the App's data folder in it.
    public static string Nuevo()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateDirectory(Path.Combine(Raiz, Guid.NewGuid().ToString("N"))).FullName);
        return Protocolo.Core.Utilidades.RutasApp.CarpetaDatos;
    }
}
