using Velopack;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Busca actualizaciones en segundo plano y las descarga; Velopack las aplica al siguiente
/// inicio (VelopackApp.Run en Program.Main).
/// </summary>
public static class Actualizador
{
    /// <summary>
    /// URL or folder of the Velopack releases feed. None is set, so no update is looked for.
    /// </summary>
    private const string Origen = "";

    /// <summary>No lanza nunca: un fallo queda en la bitácora.</summary>
    public static async Task RevisarEnSegundoPlanoAsync()
    {
        if (string.IsNullOrWhiteSpace(Origen)) return;
        try
        {
            var um = new UpdateManager(Origen);
            // Only an installed copy can update itself (not a build run from its folder).
            if (!um.IsInstalled) return;
            var nueva = await um.CheckForUpdatesAsync();
            if (nueva != null) await um.DownloadUpdatesAsync(nueva);
        }
        catch (Exception ex) { Bitacora.Error("Buscar actualizaciones", ex); }
    }
}
