/*
 * Parses a comma- or semicolon-separated page list into ascending, unique page numbers, validating
 * each against maximo with Leer and throwing FormatException with a user-facing message on any bad
 * piece.
 */
namespace Protocolo.Core.Utilidades;

/// <summary>Interpreta «1, 3, 5-9, 12» en una lista ordenada y sin duplicados de páginas (1..n).</summary>
public static class RangoPaginas
{
    public static IReadOnlyList<int> Interpretar(string texto, int maximo)
    {
        if (string.IsNullOrWhiteSpace(texto))
            throw new FormatException("Indique las páginas a imprimir. Ejemplo: 1, 3, 7-11");

        var conjunto = new SortedSet<int>();
        foreach (var trozo in texto.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = trozo.Trim();
            if (t.Length == 0) continue;
            // A piece with more than one hyphen, such as «3-5-7», splits into three parts and is
            // rejected.
            var extremos = t.Split('-', StringSplitOptions.TrimEntries);

            if (extremos.Length == 1)
                conjunto.Add(Leer(extremos[0], maximo));
            else if (extremos.Length == 2)
            {
                int a = Leer(extremos[0], maximo), b = Leer(extremos[1], maximo);
                // Reversed ranges are accepted: «9-5» adds pages 5 through 9.
                if (a > b) (a, b) = (b, a);
                for (int p = a; p <= b; p++) conjunto.Add(p);
            }
            else
                throw new FormatException("Rango no válido: \"" + t + "\".");
        }
        return conjunto.ToList();
    }

    private static int Leer(string s, int maximo)
    {
        if (!int.TryParse(s, out int p))
            throw new FormatException("\"" + s + "\" no es un número de página.");
        // Bounds are inclusive: with maximo 10, page 10 passes and 11 throws.
        if (p < 1 || p > maximo)
            throw new FormatException($"La página {p} no existe (hay {maximo}).");
        return p;
    }
}
