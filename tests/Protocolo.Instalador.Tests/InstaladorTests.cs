/*
 * Runs the built installer once as a separate process and checks what it leaves: an Update.exe in
 * the NuevoProtocolo data folder and the Uninstall key, which Mono keeps as a values.xml file
 * under HOME. The installer's path comes from an assembly metadata entry, and each test instance
 * works in its own temporary root, which Dispose deletes.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace Protocolo.Instalador.Tests;

/// Runs the built installer under Mono in an Xvfb display, with HOME (Mono's registry),
/// XDG_DATA_HOME (LocalApplicationData) and TMPDIR in a temporary folder.
public sealed class InstaladorTests : IDisposable
{
    private readonly string raiz = Directory.CreateTempSubdirectory("instalador-").FullName;

    private string Carpeta => Path.Combine(raiz, "data", "NuevoProtocolo");
    /// <summary>
    /// The path is spelled in lower case because Mono writes registry key names that way in its
    /// folders.
    /// </summary>
    private string Clave => Path.Combine(raiz, "home", ".mono", "registry", "CurrentUser",
        "software", "microsoft", "windows", "currentversion", "uninstall", "nuevoprotocolo", "values.xml");

    [Fact]
    public void PrimeraEjecucion_InstalaConElSetupIncrustado()
    {
        Assert.Equal(0, Mono(Exe()));

        Assert.True(File.Exists(Path.Combine(Carpeta, "Update.exe")));
        var valores = File.ReadAllText(Clave);
        Assert.Contains("Nuevo Protocolo", valores);
        // values.xml escapes the value as XML, so the quote after the Update.exe path appears as
        // &quot;.
        Assert.Contains("Update.exe&quot; --uninstall", valores);
    }

    /// <summary>
    /// Single throws unless exactly one "Instalador" metadata entry exists.
    /// </summary>
    private static string Exe() => Path.GetFullPath(typeof(InstaladorTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Instalador").Value!);

    private int Mono(params string[] args)
    {
        var psi = new ProcessStartInfo("xvfb-run", ["-a", "mono", .. args]);
        psi.Environment["HOME"] = Path.Combine(raiz, "home");
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(raiz, "data");
        psi.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(raiz, "tmp")).FullName;
        using var p = Process.Start(psi)!;
        // A MessageBox would wait for a person: do not wait for ever.
        if (!p.WaitForExit(60_000))
        {
            // Kills the whole tree so xvfb-run, Mono and the installer do not outlive the test.
            p.Kill(entireProcessTree: true);
            throw new TimeoutException("mono " + string.Join(" ", args));
        }
        return p.ExitCode;
    }

    public void Dispose() => Directory.Delete(raiz, recursive: true);
}
