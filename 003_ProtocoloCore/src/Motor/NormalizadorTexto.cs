namespace Protocolo.Core.Motor;

/// <summary>
/// Normaliza el texto de entrada y lo divide en palabras. El NBSP U+00A0 se conserva íntegro:
/// no es separador de palabras.
/// </summary>
public static class NormalizadorTexto
{
    private const char EspacioDuro = '\u00A0';

    /// <summary>
    /// Parrafeo: en texto corrido los \n de la entrada no cortan, todo es una corrida continua.
    /// En modo por renglón: cada párrafo independiente.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> Parrafos(string texto, bool corrido)
    {
        string t = Limpiar(texto);
        // After Limpiar, every line break is a single \n.
        var segmentos = t.Split('\n');
        var result = new List<IReadOnlyList<string>>();
        if (corrido)
        {
            // Continuous mode flattens the segments, so line breaks act like spaces.
            var palabras = segmentos.SelectMany(Palabras).ToList();
            if (palabras.Count > 0) result.Add(palabras);   // corrida continua
        }
        else
        {
            // Blank segments give no words and are skipped, so empty lines produce no rows.
            foreach (var s in segmentos)                       // cada párrafo por su cuenta
            {
                var palabras = Palabras(s).ToList();
                if (palabras.Count > 0) result.Add(palabras);
            }
        }
        return result;
    }

    /// <summary>Multilinea: quita controles (soft hyphen incluida), saltos de línea -> \n, otros espacios -> un espacio.</summary>
    public static string Limpiar(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        var sb = new System.Text.StringBuilder(texto.Length);
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];
            if (c == '\u00AD' || c == '\u200B' || c == '\uFEFF') continue;
            // CRLF becomes one break, and a lone CR also becomes one.
            if (c == '\r') { if (i + 1 < texto.Length && texto[i + 1] == '\n') i++; sb.Append('\n'); continue; }
            // This must come before the IsWhiteSpace check, because these characters count as
            // whitespace and would otherwise become spaces.
            if (c == '\n' || c == '\v' || c == '\f' || c == '\u2028' || c == '\u2029') { sb.Append('\n'); continue; }
            if (c == '\t') { sb.Append(' '); continue; }                     // tabulador -> un espacio
            // This must also precede IsWhiteSpace, because NBSP counts as whitespace in .NET and
            // would turn into a word separator.
            if (c == EspacioDuro) { sb.Append(EspacioDuro); continue; }      // U+00A0 se conserva íntegro
            if (char.IsWhiteSpace(c)) { sb.Append(' '); continue; }          // otros espacios -> un espacio
            // This comes after the line break and tab checks, because those characters are
            // controls too.
            if (char.IsControl(c)) continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Runs of spaces yield no empty words. Entries are not trimmed, because trimming would strip
    /// NBSP from word edges.
    /// </summary>
    private static IEnumerable<string> Palabras(string linea)
        => linea.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.Length > 0); // NBSP permanece: no es separador
}
