using System;
using System.IO;
using Microsoft.Win32;

namespace Protocolo.Instalador;

/// <summary>
/// Localiza una instalación ya hecha de NuevoProtocolo (por su registro
/// Uninstall, o por su carpeta) y sabe cómo desinstalarla.
/// </summary>
internal sealed class Instalacion
{
    public string? Version { get; private set; }
    public string? ComandoTexto { get; private set; }   // UninstallString tal como está en el registro

    /// Busca la instalación. Null si no está instalado.
    public static Instalacion? Buscar(string idPaquete, string nombre, string carpetaInstalacion)
    {
        // 1) Registro Uninstall (HKCU): el más confiable.
        using (var uninstall = Registry.CurrentUser.OpenSubKey(
                   @"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
        {
            if (uninstall != null)
            {
                foreach (var subKeyName in uninstall.GetSubKeyNames())
                {
                    using var sk = uninstall.OpenSubKey(subKeyName);
                    if (sk == null) continue;
                    var display = sk.GetValue("DisplayName") as string;
                    // Matches by key name or by DisplayName, ignoring case. The first matching
                    // entry with an existing uninstaller wins.
                    var esNuestro = string.Equals(subKeyName, idPaquete, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(display, nombre, StringComparison.OrdinalIgnoreCase);
                    if (!esNuestro) continue;

                    var cmd = sk.GetValue("UninstallString") as string;
                    if (string.IsNullOrWhiteSpace(cmd)) continue;

                    // Comprobar que el desinstalador existe de veras.
                    var (exe, _) = Separar(cmd);
                    // Entries whose uninstaller file no longer exists are skipped, so leftover
                    // registry keys do not count as an installation.
                    if (!File.Exists(exe)) continue;

                    return new Instalacion
                    {
                        Version = sk.GetValue("DisplayVersion") as string,
                        ComandoTexto = cmd
                    };
                }
            }
        }

        // 2) Respaldo: la carpeta instalada con su Update.exe.
        var updateExe = Path.Combine(carpetaInstalacion, "Update.exe");
        if (File.Exists(updateExe))
        {
            // This fallback carries no version, so the form omits that part of its text.
            return new Instalacion { ComandoTexto = $"\"{updateExe}\" --uninstall" };
        }
        return null;
    }

    /// Devuelve el ejecutable de desinstalación y sus argumentos.
    public (string Ejecutable, string Argumentos) ComandoDesinstalar() => Separar(ComandoTexto!);

    /// Separa el ejecutable de los argumentos en una cadena de desinstalación.
    private static (string Ejecutable, string Argumentos) Separar(string comando)
    {
        comando = comando.Trim();
        // Example: "\"C:\\a b\\Update.exe\" --uninstall" gives C:\a b\Update.exe and --uninstall.
        // With no closing quote, the unquoted rule below applies.
        if (comando.StartsWith("\""))
        {
            var fin = comando.IndexOf('"', 1);
            if (fin > 0)
            {
                return (comando.Substring(1, fin - 1), comando.Substring(fin + 1).Trim());
            }
        }
        // Sin comillas: separar en el primer espacio tras ".exe".
        var iExe = comando.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
        return iExe > 0
            ? (comando.Substring(0, iExe + 4), comando.Substring(iExe + 5).Trim())
            : (comando, "");
    }
}
