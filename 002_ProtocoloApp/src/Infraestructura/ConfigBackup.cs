using System.Globalization;
using System.Text.Json;
using Protocolo.Core.Utilidades;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Configuración de la copia de seguridad automática.
/// </summary>
public sealed class ConfigBackup
{
    public bool Automatico { get; set; }
    /// <summary>
    /// HH:mm. Si no se puede leer se usa 18:00.
    /// </summary>
    public string Hora { get; set; } = "18:00";
    public string Ruta { get; set; } = "";
    public DateTime? UltimoAutomatico { get; set; }

    /// <summary>
    /// Parsed with the invariant culture. Text that can't be read falls back to 18:00, and Hora
    /// keeps its own value.
    /// </summary>
    public TimeSpan HoraDia =>
        TimeSpan.TryParse(Hora, CultureInfo.InvariantCulture, out var t)
            ? t
            : new TimeSpan(18, 0, 0);
}
