/*
 * Holds one shared instance of each service as a get-only static property. Each instance is
 * created once, when the class is first used.
 */
using Protocolo.Core.Motor;
using Protocolo.Data;
using Protocolo.Impresion;

namespace Protocolo.App.Infraestructura;

/// <summary>Servicios compartidos por todas las vistas.</summary>
public static class Servicios
{
    public static ServicioDatos Datos { get; } = new(ServicioDatos.RutaPredeterminada());
    public static IMedidorTexto Medidor { get; } = new MedidorTextoWpf();
    /// <summary>
    /// Static initializers run in the order they are written, so Medidor is already set here.
    /// Moving it below this line would hand the engine null.
    /// </summary>
    public static MotorProtocolo Motor { get; } = new(Medidor);
    public static RenderizadorProtocolo Render { get; } = new();
    public static ServicioImpresion Impresion { get; } = new();
    public static Lector Lector { get; } = new();
    public static ServicioLicencia Licencias { get; } = new();
}
