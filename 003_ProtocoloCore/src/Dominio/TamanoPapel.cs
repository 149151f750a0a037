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

public static class TamanosPapel
{
    /// <summary>Oficio, tamaño de la hoja de protocolo en Costa Rica (8,5 × 13 in = 216 × 330 mm). Ancho = lado corto.</summary>
    public static readonly TamanoPapel OficioCr = new("Oficio (protocolo Costa Rica)", 216, 330, "Hoja de protocolo de 30 renglones (8,5 × 13 in).");
    /// <summary>Folio, tamaño usado en el software de Protocolo Tools: 21,59 × 31,9 cm (216 × 319 mm) para hojas de protocolo, testimonios, escrituras o cualquier documento.</summary>
    public static readonly TamanoPapel Folio = new("Folio", 216, 319, "Tamaño folio usado por Protocolo Tools (21,59 × 31,9 cm) para hojas de protocolo y otros documentos.");
    public static readonly TamanoPapel Legal = new("Legal / oficio largo", 216, 356, "8,5 × 14 in.");
    public static readonly TamanoPapel Carta = new("Carta", 216, 279, "8,5 × 11 in: índices, razones, cierres de libro y documentos sueltos.");
    public static readonly TamanoPapel A4 = new("A4", 210, 297, "Estándar internacional.");
    public static readonly TamanoPapel Personalizado = new("Personalizado (escribir ancho × alto)", 0, 0, "Medidas libres.");

    /// <summary>
    /// Order matters: Detectar returns the first size within 1 mm on both sides and does not try
    /// the page rotated. For example, 215.9 × 330.4 gives OficioCr, but 330 × 216 gives
    /// Personalizado.
    /// </summary>
    public static IReadOnlyList<TamanoPapel> Todos { get; } = new[] { OficioCr, Folio, Legal, Carta, A4, Personalizado };

    /// <summary>Busca por medidas dentro de 1 mm de tolerancia.</summary>
    public static TamanoPapel Detectar(double anchoMm, double altoMm) =>
        Todos.FirstOrDefault(t => !t.EsPersonalizado && Math.Abs(t.AnchoMm - anchoMm) <= 1 && Math.Abs(t.AltoMm - altoMm) <= 1)
        ?? Personalizado;
}
