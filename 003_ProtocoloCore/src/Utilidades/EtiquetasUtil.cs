namespace Protocolo.Core.Utilidades;

/// <summary>Etiquetas de la escritura. Se guardan en un texto único separado
/// por ';' para no exigir una tabla aparte en la base de datos; aquí se
/// separan y unen de forma uniforme.</summary>
public static class EtiquetasUtil
{
    public static List<string> Separar(string? texto)
        => (texto ?? "")
            .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static string Unir(IEnumerable<string> etiquetas)
        => string.Join(";", etiquetas.Select(e => e.Trim()).Where(e => e.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(e => e, StringComparer.CurrentCultureIgnoreCase));

    public static bool Tiene(string? texto, string etiqueta)
        => Separar(texto).Contains(etiqueta, StringComparer.OrdinalIgnoreCase);

    // Paleta de chips (color de texto + fondo claro).
    private static readonly (string Color, string Fondo)[] Paleta =
    {
        ("#1F6FE0", "#E3EEFF"), ("#0E9F6E", "#DEF7EC"), ("#D97706", "#FEF3C7"),
        ("#DC2626", "#FDE8E8"), ("#7C3AED", "#EDE9FE"), ("#0891B2", "#DDF6FB"),
        ("#DB2777", "#FCE7F3"), ("#4D7C0F", "#ECFCCB"), ("#B45309", "#FFEDD5"),
        ("#4F46E5", "#E0E7FF"),
    };

    /// <summary>Color estable derivado del nombre (FNV-1a), para chips consistentes.</summary>
    public static (string Color, string Fondo) Colores(string nombre)
    {
        uint h = 2166136261;
        foreach (var c in nombre.Trim().ToLowerInvariant()) { h ^= c; h *= 16777619; }
        return Paleta[h % (uint)Paleta.Length];
    }

    public static IReadOnlyList<EtiquetaVista> Vistas(string? texto)
        => Separar(texto).Select(n =>
        {
            var (color, fondo) = Colores(n);
            return new EtiquetaVista(n, color, fondo);
        }).ToList();
}

public sealed record EtiquetaVista(string Nombre, string Color, string Fondo);
