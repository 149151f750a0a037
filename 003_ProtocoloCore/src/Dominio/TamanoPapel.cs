namespace Protocolo.Core.Dominio;

/// <summary>
/// Tamaños de papel para impresión.
/// </summary>
public sealed record TamanoPapel(string Nombre, double AnchoMm, double AltoMm, string Uso)
{
    /// <summary>
    /// Width zero or below means custom, whatever the height.
    /// </summary>
    public bool EsPersonalizado => AnchoMm <= 0;

    /// <summary>
    /// At most one decimal, so 210.0 prints as 210.
    /// </summary>
    public override string ToString() => EsPersonalizado ? Nombre : $"{Nombre} — {AnchoMm:0.#} × {AltoMm:0.#} mm";
}
