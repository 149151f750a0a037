namespace Protocolo.Core.Motor;

/// <summary>
/// Izquierda is the default value (0), so an unset alignment is left-aligned.
/// </summary>
public enum AlineacionTexto { Izquierda, Centro, Derecha }
public enum TipoFigura { Linea, Rectangulo }

/// <summary>
/// Medidor de anchos de texto.
/// </summary>
public interface IMedidorTexto
{
    /// <summary>Ancho en milímetros de <paramref name="texto"/> con <paramref name="fuente"/>.</summary>
    double AnchoMm(string texto, FuenteSpec fuente);
}
