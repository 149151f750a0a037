using System.Net.Http;
using System.Windows;
using Protocolo.App.Vistas;
using Protocolo.Core.Utilidades;
using System.Text.Json;
using System.Printing;

namespace Protocolo.App.Infraestructura;

/// <summary>Datos propios de esta instalación (primera instalación, versiones y equipo).</summary>
public sealed class DatosInstalacion
{
    /// <summary>Fecha de la primera versión instalada.</summary>
    public DateTime PrimeraInstalacion { get; set; }
    /// <summary>True cuando la fecha es aproximada.</summary>
    public bool FechaAproximada { get; set; }
    /// <summary>Versiones instaladas en este equipo.</summary>
    public List<VersionInstalada> Versiones { get; set; } = new();
    /// <summary>
    /// Starts empty rather than null when the value is never set.
    /// </summary>
    public string Equipo { get; set; } = "";
}
