// Stand-in for Velopack's generated Setup.exe, which cannot be had here.
// With no arguments it installs as Velopack does as far as the installer can see:
// %LocalAppData%\NuevoProtocolo with an Update.exe (a copy of this program) and the HKCU
// Uninstall key NuevoProtocolo. Run as Update.exe --uninstall, it removes both.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal static class Program
{
    private const string Clave = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NuevoProtocolo";

    private static int Main(string[] args)
    {
        var carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NuevoProtocolo");
        var update = Path.Combine(carpeta, "Update.exe");

        if (args.Length > 0 && args[0] == "--uninstall")
        {
            Registry.CurrentUser.DeleteSubKeyTree(Clave, throwOnMissingSubKey: false);
            try
            {
                Directory.Delete(carpeta, recursive: true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // On Windows the running Update.exe cannot delete itself: remove the folder
                // once this process has exited.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    $"/c ping -n 3 localhost >nul & rmdir /s /q \"{carpeta}\"")
                    { UseShellExecute = false, CreateNoWindow = true });
            }
            return 0;
        }

        Directory.CreateDirectory(carpeta);
        File.Copy(Assembly.GetExecutingAssembly().Location, update, overwrite: true);
        using (var k = Registry.CurrentUser.CreateSubKey(Clave))
        {
            k.SetValue("DisplayName", "Nuevo Protocolo");
            k.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            k.SetValue("UninstallString", $"\"{update}\" --uninstall");
        }
        return 0;
    }
}
