using System.Runtime.CompilerServices;

namespace Protocolo.Tests;

/// Before any test runs, LocalApplicationData (XDG_DATA_HOME on Linux, read on every call)
/// points at a temporary folder, so RutasApp never reaches the user's real folders.
internal static class Entorno
{
    public static readonly string Datos = Directory.CreateTempSubdirectory("protocolo-tests-").FullName;

    [ModuleInitializer]
    internal static void Iniciar()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Datos);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Datos, true); } catch (IOException) { } };
    }
}
