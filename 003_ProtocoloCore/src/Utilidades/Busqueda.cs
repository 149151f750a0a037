using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Protocolo.Core.Dominio;

namespace Protocolo.Core.Utilidades;

/// <summary>Búsqueda de escrituras que ignora acentos y mayúsculas y devuelve
/// el fragmento de texto que coincide.</summary>
public static class Busqueda
{
    /// <summary>¿Coincide la escritura con la consulta? Cuando el texto buscado
    /// es un tramo de al menos cuatro dígitos con espacios, guiones o puntos
    /// (documento de identidad, teléfono), compara únicamente los dígitos,
    /// tolerando separadores entre ellos en el texto de la escritura.</summary>
    public static bool Coincide(Escritura e, string consulta, out string fragmento)
    {
        fragmento = "";
        var q = (consulta ?? "").Trim();
        if (q.Length == 0) return true;

        string[] campos =
        {
            e.Texto, e.Otorgantes, e.Acto, e.Notas, e.Etiquetas.Replace(';', ' '), e.Numero.ToString()
        };

        // Número: solo dígitos, espacios, guiones y puntos en la consulta.
        var digitos = new string(q.Where(char.IsDigit).ToArray());
        if (digitos.Length >= 4 && q.All(c => char.IsDigit(c) || c is ' ' or '-' or '.'))
        {
            // Tolera guiones/espacios/puntos entre dígitos (documentos, teléfonos).
            var rgx = new Regex(
                string.Join(@"[\s\.\-]*", digitos.Select(c => Regex.Escape(c.ToString()))),
                RegexOptions.CultureInvariant);
            foreach (var campo in campos)
            {
                if (string.IsNullOrEmpty(campo)) continue;
                var m = rgx.Match(campo);
                if (m.Success)
                {
                    fragmento = Fragmento(campo, m.Index, m.Length);
                    return true;
                }
            }
            return false;
        }

        var palabras = Plegar(q).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var plegados = campos.Select(c => Plegar(c ?? "")).ToArray();
        var todo = string.Join('\n', plegados);
        if (!palabras.All(p => todo.Contains(p, StringComparison.Ordinal))) return false;

        // Fragmento alrededor de la primera ocurrencia (frase entera primero).
        var frase = string.Join(' ', palabras);
        for (int i = 0; i < campos.Length; i++)
        {
            int h = plegados[i].IndexOf(frase, StringComparison.Ordinal);
            if (h >= 0) { fragmento = Fragmento(campos[i], h, frase.Length); return true; }
        }
        for (int i = 0; i < campos.Length; i++)
        {
            int h = plegados[i].IndexOf(palabras[0], StringComparison.Ordinal);
            if (h >= 0) { fragmento = Fragmento(campos[i], h, palabras[0].Length); return true; }
        }
        return true;
    }

    public static string Plegar(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        foreach (var c in texto)
        {
            if (c < 128) { sb.Append(char.ToLowerInvariant(c)); continue; }
            if (char.IsSurrogate(c)) { sb.Append(c); continue; }
            var p = c.ToString().Normalize(NormalizationForm.FormD)
                .FirstOrDefault(x => CharUnicodeInfo.GetUnicodeCategory(x) != UnicodeCategory.NonSpacingMark);
            sb.Append(char.ToLowerInvariant(p == default ? c : p));
        }
        return sb.ToString();
    }

    private static string Fragmento(string texto, int indice, int largo)
    {
        int ini = Math.Max(0, indice - 45);
        int fin = Math.Min(texto.Length, indice + largo + 70);
        while (ini > 0 && !char.IsWhiteSpace(texto[ini - 1]) && indice - ini < 60) ini--;
        var s = texto[ini..fin].Replace('\r', ' ').Replace('\n', ' ');
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        return (ini > 0 ? "…" : "") + s.Trim() + (fin < texto.Length ? "…" : "");
    }
}
