/*
 * Groups several desktop helpers: a speech reader, a WPF command wrapper, a hand-written PDF
 * writer, and static spelling and accent checks with persisted options. Lector keeps at most one
 * SpeechSynthesizer alive and replaces it on each Leer. PdfSimple collects each page's drawing
 * operators in memory as text is added. It builds the objects, cross-reference table and trailer
 * only when Guardar is called. Funciones loads its options from a JSON file in the app data folder
 * when the type is initialized. Its accent check reads the user dictionary, finds runs of letters,
 * suggests accented forms and can merge them with spelling errors that start at the same position.
 */
using System.Buffers.Text;
using System.IO;
using System.Net.Http;
using System.Printing;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Protocolo.App.Vistas;
using Protocolo.Core.Utilidades;
using Protocolo.Data;
using Protocolo.Impresion;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Funciones de lectura en voz alta (SpeechSynthesizer con las voces del sistema): leer y pausar/reanudar.
/// </summary>
public sealed class Lector : IDisposable
{
    /// <summary>
    /// The active synthesizer, or null when nothing is being read; each Leer creates a new one and
    /// Detener disposes it.
    /// </summary>
    private System.Speech.Synthesis.SpeechSynthesizer? _voz;
    /// <summary>
    /// Records whether Pause was called, so the single toggle knows which call to make next; it is
    /// reset whenever the synthesizer is discarded.
    /// </summary>
    private bool _pausado;

    public void Leer(string texto)
    {
        // Any previous reading is stopped and disposed first, so only one voice plays; blank text
        // therefore still cancels the current reading.
        Detener();
        if (string.IsNullOrWhiteSpace(texto)) return;
        _voz = new System.Speech.Synthesis.SpeechSynthesizer();
        // Picks the first enabled installed voice whose culture language is Spanish; if there is
        // none, the synthesizer keeps its default voice.
        var es = _voz.GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "es");
        if (es is not null) _voz.SelectVoice(es.VoiceInfo.Name);
        _voz.SetOutputToDefaultAudioDevice();
        // Returns at once; speech continues in the background until it finishes or Detener cancels
        // it.
        _voz.SpeakAsync(texto);
    }

    public void PausarReanudar()
    {
        if (_voz is null) return;
        // Alternates Pause and Resume on each call; with no active reading the guard above makes
        // it a no-op.
        if (_pausado) _voz.Resume(); else _voz.Pause();
        _pausado = !_pausado;
    }

    public void Detener()
    {
        if (_voz is null) return;
        // A paused synthesizer is resumed before its queued speech is cancelled and it is
        // disposed.
        if (_pausado) _voz.Resume();
        _voz.SpeakAsyncCancelAll();
        _voz.Dispose();
        _voz = null;
        _pausado = false;
    }

    public void Dispose() => Detener();
}

/// <summary>
/// Wraps a sync or async delegate as a WPF ICommand that reports itself disabled while its action
/// is running.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Func<Task> _accion;
    private readonly Func<bool>? _puede;
    /// <summary>
    /// True from the start of Execute until the awaited action ends; CanExecute reports false
    /// meanwhile, so a second click cannot start a concurrent run.
    /// </summary>
    private bool _ejecutando;

    public RelayCommand(Func<Task> accion, Func<bool>? puede = null)
    {
        _accion = accion;
        _puede = puede;
    }

    /// <summary>
    /// A sync action is adapted to the async form by running it and returning an already completed
    /// task.
    /// </summary>
    public RelayCommand(Action accion, Func<bool>? puede = null) : this(() => { accion(); return Task.CompletedTask; }, puede)
    {
    }

    public event EventHandler? CanExecuteChanged
    {
        // Subscribers are forwarded to CommandManager.RequerySuggested, so WPF re-evaluates
        // CanExecute on its own requery cycles instead of on an event raised by this class.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate, the command is enabled whenever it is not already running.
    /// </summary>
    public bool CanExecute(object? parameter) => !_ejecutando && (_puede?.Invoke() ?? true);

    /// <summary>
    /// Declared async void because ICommand.Execute returns void; the flag is cleared in finally
    /// even if the action throws.
    /// </summary>
    public async void Execute(object? parameter)
    {
        _ejecutando = true;
        try { await _accion(); }
        finally
        {
            _ejecutando = false;
            // Forces WPF to query CanExecute again now, so controls disabled during the run become
            // enabled without waiting for the next input event.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}

/// <summary>
/// Generador de PDF en C# puro (sin dependencias): escribe un PDF válido a mano, con texto en Helvetica,
/// color, negrita, sangrías y paginación automática.
/// </summary>
public sealed class PdfSimple
{
    /// <summary>
    /// Page size in points (US Letter, 612×792) with a 48-point margin; text starts at y = 744, and
    /// a new page begins before a line would drop below y = 48.
    /// </summary>
    private const double Ancho = 612, Alto = 792, Margen = 48;
    /// <summary>
    /// One buffer of content-stream operators per page; _actual is the last one, and every drawing
    /// method appends to it.
    /// </summary>
    private readonly List<StringBuilder> _paginas = new();
    private StringBuilder? _actual;
    /// <summary>
    /// Current baseline in PDF coordinates, measured from the bottom edge, so it decreases as
    /// content is added.
    /// </summary>
    private double _y;

    public PdfSimple() => NuevaPagina();

    private void NuevaPagina()
    {
        _actual = new StringBuilder();
        _paginas.Add(_actual);
        _y = Alto - Margen;
    }

    private void Espacio(double alto)
    {
        // Only breaks the page; callers subtract the height themselves afterwards.
        if (_y - alto < Margen) NuevaPagina();
    }

    public void Texto(string texto, double tam = 10, bool negrita = false, double sangria = 0,
        (double r, double g, double b)? color = null)
    {
        var (r, g, b) = color ?? (0.10, 0.13, 0.19);
        double anchoUtil = Ancho - 2 * Margen - sangria;
        // Line capacity comes from an estimated average glyph width of 0.52×size, or 0.56 for
        // bold. With no indent, size 10 gives 516 / 5.2 = 99 characters and bold size 15 gives 516
        // / 8.4 = 61. The minimum is 10.
        int chars = Math.Max(10, (int)(anchoUtil / (tam * (negrita ? 0.56 : 0.52))));
        // Null becomes empty, and each newline starts a paragraph; an empty paragraph still takes
        // one line of height.
        foreach (var parrafo in (texto ?? "").Replace("\r", "").Split('\n'))
        foreach (var linea in Ajustar(parrafo, chars))
        {
            // Leading is 1.35×size, for example 13.5 points at size 10; the page break is checked
            // before the baseline moves.
            Espacio(tam * 1.35);
            _y -= tam * 1.35;
            // Each line is a self-contained BT…ET text object with font F1 (regular) or F2 (bold),
            // fill color, absolute position and the escaped string.
            _actual!.Append($"BT /{(negrita ? "F2" : "F1")} {N(tam)} Tf {N(r)} {N(g)} {N(b)} rg " +
                            $"{N(Margen + sangria)} {N(_y)} Td ({Escapar(linea)}) Tj ET\n");
        }
    }

    public void Titulo(string texto)
    {
        // Reserves 40 points so a title is not left alone at the foot of a page; the further 6
        // points add space above it.
        Espacio(40);
        _y -= 6;
        Texto(texto, 15, true, color: (0.12, 0.23, 0.41));
        Raya(0.75);
    }

    public void Subtitulo(string texto, (double r, double g, double b)? color = null)
    {
        Espacio(34);
        _y -= 8;
        Texto(texto, 11.5, true, color: color ?? (0.12, 0.23, 0.41));
        Raya(0.85);
    }

    public void Dato(string clave, string valor, bool? ok = null)
    {
        // Tri-state: null draws a plain line, true adds "[OK] " in green, and false adds "[FALTA]
        // " in red.
        var prefijo = ok is null ? "" : (ok == true ? "[OK] " : "[FALTA] ");
        var color = ok is null ? (0.10, 0.13, 0.19) : (ok == true ? (0.05, 0.50, 0.25) : (0.80, 0.10, 0.12));
        Texto(prefijo + clave + ": " + valor, 9.5, sangria: 8, color: color);
    }

    public void Raya(double gris = 0.75)
    {
        // Draws a 0.6-point gray stroke across the text width, with 3 points above and 4 below; it
        // does not check for a page break.
        _y -= 3;
        _actual!.Append($"{N(gris)} {N(gris)} {N(gris)} RG 0.6 w {N(Margen)} {N(_y)} m {N(Ancho - Margen)} {N(_y)} l S\n");
        _y -= 4;
    }

    public void Guardar(string ruta)
    {
        using var ms = new MemoryStream();
        // Latin-1 writes each char as one byte, so characters Escapar mapped into 0x80–0x9F become
        // those WinAnsi bytes and byte offsets stay exact.
        var latin1 = Encoding.Latin1;
        void Escribir(string s)
        {
            var bytes = latin1.GetBytes(s);
            ms.Write(bytes, 0, bytes.Length);
        }
        var offsets = new List<long>();
        // Object numbers follow call order: the n-th call writes object n and records its byte
        // offset for the xref table, so the calls below must keep this order.
        void Objeto(string cuerpo)
        {
            offsets.Add(ms.Position);
            Escribir($"{offsets.Count} 0 obj\n{cuerpo}\nendobj\n");
        }

        // Header, then a comment line of high-byte characters, the usual PDF marker for a file
        // holding binary data.
        Escribir("%PDF-1.4\n%âãÏÓ\n");
        int n = _paginas.Count;
        // Page objects are numbered 5, 7, 9 and so on; two pages give "5 0 R 7 0 R", with their
        // contents in objects 6 and 8.
        var kids = string.Join(" ", Enumerable.Range(0, n).Select(i => $"{5 + i * 2} 0 R"));
        // 1 catálogo · 2 páginas · 3 fuente F1 (Helvetica) · 4 fuente F2 (Helvetica negrita) · páginas y contenidos
        Objeto("<< /Type /Catalog /Pages 2 0 R >>");
        Objeto($"<< /Type /Pages /Kids [{kids}] /Count {n} >>");
        Objeto("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Objeto("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        for (int i = 0; i < n; i++)
        {
            // Number of the contents object, which directly follows this page's own object (page
            // 5+2i, contents 6+2i).
            int pagObj = 6 + i * 2;
            // La huella va ENCIMA del contenido (debe leerse): espacio reservado al pie en la paginación.
            string huella = $"BT /F1 8 Tf 0.5 0.5 0.5 rg {N(Margen)} {N(Margen / 2)} Td " +
                            $"(Nuevo Protocolo - Auditoria tecnica - pagina {i + 1} de {n}) Tj ET\n";
            string flujo = (_paginas[i]?.ToString() ?? "") + huella;
            Objeto($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(Ancho)} {N(Alto)}] " +
                   $"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {pagObj} 0 R >>");
            // /Length is the Latin-1 byte count of the stream, which here equals its char count.
            Objeto($"<< /Length {latin1.GetByteCount(flujo)} >>\nstream\n{flujo}endstream");
        }
        // Byte offset where the xref section begins; it is written after startxref in the trailer.
        long xref = ms.Position;
        // Entry 0 is the required free entry, so the table has one more row than there are
        // objects; each row is 20 bytes with a zero-padded 10-digit offset.
        var sb = new StringBuilder($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (long o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        Escribir(sb.ToString());
        // The whole file is built in memory and written in one call, replacing any file already at
        // ruta.
        File.WriteAllBytes(ruta, ms.ToArray());
    }

    private static IEnumerable<string> Ajustar(string texto, int max)
    {
        // A paragraph that fits, including an empty one, is returned unchanged as a single line.
        if (texto.Length <= max) { yield return texto; yield break; }
        var linea = new StringBuilder();
        foreach (var palabra in texto.Split(' '))
        {
            var p = palabra;
            // A word longer than a line is cut into max-length pieces, and any pending line is
            // flushed first; the remainder then continues as a normal word.
            while (p.Length > max)
            {
                if (linea.Length > 0) { yield return linea.ToString(); linea.Clear(); }
                yield return p[..max];
                p = p[max..];
            }
            // The +1 counts the separating space. With max 10, "hola" followed by "mundo!" gives
            // 4+6+1 = 11 > 10, so "hola" is emitted and "mundo!" starts the next line.
            if (linea.Length + p.Length + 1 > max && linea.Length > 0) { yield return linea.ToString(); linea.Clear(); }
            if (linea.Length > 0) linea.Append(' ');
            linea.Append(p);
        }
        if (linea.Length > 0) yield return linea.ToString();
    }

    /// <summary>Escapa para una cadena PDF (paréntesis, backslash) y transcodifica a WinAnsi (Latin-1).</summary>
    private static string Escapar(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            // Typographic dashes, quotes, the ellipsis, the bullet and the euro sign map to
            // single-byte WinAnsi positions. Other chars up to U+00FF pass unchanged, except the
            // range U+0080–U+009F; everything else becomes '?'.
            char c = ch switch
            {
                '—' => '\x97', '–' => '\x96', '“' => '\x93', '”' => '\x94', '‘' => '\x91', '’' => '\x92',
                '…' => '\x85', '•' => '\x95', '€' => '\x80', '×' => '×', '↔' => '-', '↕' => '|',
                '›' => '\x9B', '→' => '\x9B', '−' => '-',
                _ => ch is <= '\u00ff' and not ((>= '\u0080') and (<= '\u009f')) ? ch : '?'
            };
            // Inside a PDF literal string, parentheses and backslash must be preceded by a
            // backslash.
            if (c is '(' or ')' or '\\') sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator under any UI culture, as PDF syntax
    /// needs; at most two decimals, so 13.5 gives "13.5" and 744 gives "744".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}


/// <summary>Revisión ortográfica: diccionario, sugerencias de tildes y alerta sonora de impresión.</summary>
public static class Funciones
{
    /// <summary>
    /// Options file in the app data folder, read once during type initialization and rewritten by
    /// Guardar.
    /// </summary>
    private static string Archivo => Path.Combine(RutasApp.CarpetaDatos, "funciones.json");
    /// <summary>Diccionario propio (un término por línea).</summary>
    public static string ArchivoDiccionario => Path.Combine(RutasApp.CarpetaDatos, "diccionario.lex");

    /// <summary>
    /// Static fields initialize in textual order, so Cargar runs before ConTilde and Palabra exist
    /// and must not use them.
    /// </summary>
    public static OpcionesFunciones Actual { get; private set; } = Cargar();

    public static event Action? Cambiado;

    private static OpcionesFunciones Cargar()
    {
        try
        {
            // A missing file, a JSON null or any read or parse error all fall back to default
            // options.
            return File.Exists(Archivo) ? JsonSerializer.Deserialize<OpcionesFunciones>(File.ReadAllText(Archivo)) ?? new() : new();
        }
        catch { return new(); }
    }

    public static void Guardar(OpcionesFunciones opciones)
    {
        // Assigned before writing, so the new options apply in memory even when saving fails; the
        // failure is only logged.
        Actual = opciones;
        try
        {
            Directory.CreateDirectory(RutasApp.CarpetaDatos);
            File.WriteAllText(Archivo, JsonSerializer.Serialize(opciones, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Bitacora.Error("Guardar funciones", ex); }
        // Raised after every save attempt, whether or not the write succeeded.
        Cambiado?.Invoke();
    }

    /// <summary>Reproduce el sonido de aviso de impresión si está activado (o siempre, al probarlo).</summary>
    public static void AlertaImpresion(bool probar = false)
    {
        // probar bypasses the setting so the sound can be tested while it is off; playback errors
        // are swallowed.
        if (!probar && !Actual.SonidoImpresion) return;
        try { System.Media.SystemSounds.Asterisk.Play(); }
        catch { }
    }

    /// <summary>Tildes frecuentes en jurídico/notarial y nombres propios habituales: palabra sin tilde → sugerida.</summary>
    private static readonly Dictionary<string, string> ConTilde = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cedula"] = "cédula", ["cedulas"] = "cédulas", ["numero"] = "número", ["numeros"] = "números",
        ["codigo"] = "código", ["articulo"] = "artículo", ["articulos"] = "artículos", ["titulo"] = "título",
        ["titulos"] = "títulos", ["credito"] = "crédito", ["creditos"] = "créditos", ["debito"] = "débito",
        ["pagina"] = "página", ["paginas"] = "páginas", ["unico"] = "único", ["unica"] = "única",
        ["juridica"] = "jurídica", ["juridico"] = "jurídico", ["juridicas"] = "jurídicas", ["juridicos"] = "jurídicos",
        ["economica"] = "económica", ["economico"] = "económico", ["electronico"] = "electrónico", ["electronica"] = "electrónica",
        ["telefono"] = "teléfono", ["telefonos"] = "teléfonos", ["area"] = "área", ["areas"] = "áreas",
        ["tambien"] = "también", ["ademas"] = "además", ["despues"] = "después", ["segun"] = "según",
        ["aqui"] = "aquí", ["alli"] = "allí", ["asi"] = "así", ["ningun"] = "ningún", ["algun"] = "algún",
        ["razon"] = "razón", ["dia"] = "día", ["dias"] = "días", ["tramite"] = "trámite", ["tramites"] = "trámites",
        ["matricula"] = "matrícula", ["clausula"] = "cláusula", ["clausulas"] = "cláusulas", ["minimo"] = "mínimo",
        ["minima"] = "mínima", ["maximo"] = "máximo", ["maxima"] = "máxima", ["parrafo"] = "párrafo",
        ["parrafos"] = "párrafos", ["ultimo"] = "último", ["ultima"] = "última", ["proximo"] = "próximo",
        ["proxima"] = "próxima", ["vehiculo"] = "vehículo", ["vehiculos"] = "vehículos", ["especifico"] = "específico",
        ["especifica"] = "específica", ["fisica"] = "física", ["fisico"] = "físico", ["publica"] = "pública",
        ["publicas"] = "públicas", ["publicos"] = "públicos", ["lamina"] = "lámina", ["cientifico"] = "científico",
        ["practico"] = "práctico", ["metodo"] = "método", ["tecnico"] = "técnico", ["tecnica"] = "técnica",
        ["catalogo"] = "catálogo", ["regimen"] = "régimen", ["poliza"] = "póliza", ["polizas"] = "pólizas",
        ["compania"] = "compañía", ["companias"] = "compañías", ["anonima"] = "anónima", ["comun"] = "común",
        ["tecnologia"] = "tecnología", ["garantia"] = "garantía", ["garantias"] = "garantías", ["policia"] = "policía",
        ["via"] = "vía", ["jose"] = "José", ["maria"] = "María", ["ramon"] = "Ramón", ["martin"] = "Martín",
        ["andres"] = "Andrés", ["jesus"] = "Jesús", ["sanchez"] = "Sánchez", ["rodriguez"] = "Rodríguez",
        ["gonzalez"] = "González", ["hernandez"] = "Hernández", ["jimenez"] = "Jiménez", ["perez"] = "Pérez",
        ["martinez"] = "Martínez", ["lopez"] = "López", ["gomez"] = "Gómez", ["ramirez"] = "Ramírez",
        ["fernandez"] = "Fernández", ["chavez"] = "Chávez", ["vasquez"] = "Vásquez", ["vazquez"] = "Vázquez",
        ["nuñez"] = "Núñez", ["nunez"] = "Núñez", ["solorzano"] = "Solórzano", ["limon"] = "Limón"
    };

    /// <summary>Uri del diccionario propio (un término por línea); crea el archivo vacío si no existe.</summary>
    public static Uri UriDiccionario
    {
        get
        {
            try
            {
                // Creates the folder and an empty UTF-16 file if missing; any I/O error is ignored
                // and the URI is still returned.
                Directory.CreateDirectory(RutasApp.CarpetaDatos);
                if (!File.Exists(ArchivoDiccionario))
                    File.WriteAllText(ArchivoDiccionario, "", Encoding.Unicode);
            }
            catch { /* el diccionario es opcional */ }
            return new Uri(ArchivoDiccionario, UriKind.Absolute);
        }
    }

    public static HashSet<string> PalabrasDiccionario()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(ArchivoDiccionario))
                foreach (var linea in File.ReadAllLines(ArchivoDiccionario))
                {
                    // Blank lines and lines starting with '#' are skipped, and entries are trimmed
                    // and compared ignoring case. The file is read again on every call, and a read
                    // error gives an empty set.
                    if (string.IsNullOrWhiteSpace(linea) || linea.StartsWith('#')) continue;
                    set.Add(linea.Trim());
                }
        }
        catch { }
        return set;
    }

    public static void AgregarAlDiccionario(string palabra)
    {
        palabra = palabra.Trim();
        // Duplicates are checked case-insensitively against the current file, so "Cedula" is not
        // added when "cedula" exists.
        if (palabra.Length == 0 || PalabrasDiccionario().Contains(palabra)) return;
        try
        {
            // Reading the property creates the folder and the file, if missing, before the append.
            _ = UriDiccionario;
            // Appended in the same UTF-16 encoding used to create the file, one word per
            // CRLF-terminated line.
            File.AppendAllText(ArchivoDiccionario, palabra + "\r\n", Encoding.Unicode);
        }
        catch (Exception ex) { Bitacora.Error("Agregar al diccionario", ex); }
    }

    /// <summary>Devuelve la palabra sugerida si le corresponde tilde; null si está bien.</summary>
    public static string? SugerenciaTilde(string palabra)
    {
        // Single letters never get a suggestion; MismoFormato relies on both strings being
        // non-empty.
        if (palabra.Length < 2) return null;
        string? tildada = null;
        // Lookup ignores case, so "CEDULA" and "Cedula" both hit "cedula"; an entry whose
        // suggestion matches the word apart from case gives no suggestion.
        if (ConTilde.TryGetValue(palabra, out var con)
            && !con.Equals(palabra, StringComparison.OrdinalIgnoreCase))
            tildada = con;
        else if (palabra.Length > 5)
        {
            // Regla de sufijos: -ción/-sión.
            if (palabra.EndsWith("cion", StringComparison.OrdinalIgnoreCase)
                || palabra.EndsWith("sion", StringComparison.OrdinalIgnoreCase))
                tildada = palabra[..^2] + "ón"; // -cion → -ción
        }
        // "NACION" passes the suffix rule as "NACI" + "ón", and MismoFormato turns it into
        // "NACIÓN".
        return tildada is null ? null : MismoFormato(palabra, tildada);
    }

    /// <summary>Copia el formato de mayúsculas de la palabra original a la sugerencia.</summary>
    public static string MismoFormato(string original, string nueva)
    {
        // All-caps words of two or more characters, ignoring non-letters, get an all-caps
        // suggestion, as "CEDULA" gives "CÉDULA".
        if (original.Length > 1 && original.All(c => !char.IsLetter(c) || char.IsUpper(c)))
            return nueva.ToUpperInvariant();
        // For a capitalized original, only the first letter of the suggestion is raised, as
        // "Cedula" gives "Cédula".
        if (char.IsUpper(original[0]))
            return char.ToUpperInvariant(nueva[0]) + nueva[1..];
        if (char.IsUpper(nueva[0]) && char.IsLower(original[0]))
            return nueva; // nombre propio: se respeta su mayúscula
        // Anything else is lowercased, as "cedula" gives "cédula".
        return nueva.ToLowerInvariant();
    }

    /// <summary>Analiza el texto y devuelve los errores de tilde encontrados (palabras sin su tilde
    /// que no figuran en el diccionario propio).</summary>
    public static List<ErrorTexto> RevisarTildes(string texto, ISet<string>? omitir = null)
    {
        // Las palabras del diccionario propio no se marcan.
        var ignorar = PalabrasDiccionario();
        var errores = new List<ErrorTexto>();
        // Palabra matches maximal runs of letters, so digits, hyphens and apostrophes split words;
        // Index and Length refer to positions in texto.
        foreach (Match m in Palabra.Matches(texto))
        {
            // omitir uses its own comparer, while the dictionary check ignores case.
            if (omitir is not null && omitir.Contains(m.Value)) continue;
            if (ignorar.Contains(m.Value)) continue;
            var sugerencia = SugerenciaTilde(m.Value);
            // The ordinal comparison drops a suggestion identical to the typed word, so a correct
            // word is not reported.
            if (sugerencia is not null && !sugerencia.Equals(m.Value, StringComparison.Ordinal))
                errores.Add(new ErrorTexto(m.Index, m.Length, m.Value, TipoError.Tilde, new[] { sugerencia }));
        }
        return errores;
    }

    /// <summary>Combina errores de ortografía y de tilde en el mismo rango (un solo clic de corrección).</summary>
    public static List<ErrorTexto> Unir(IEnumerable<ErrorTexto> ortografia, IEnumerable<ErrorTexto> tildes)
    {
        // Errors are matched only by start index, not by length; a later spelling error with the
        // same start replaces an earlier one.
        var porInicio = new Dictionary<int, ErrorTexto>();
        foreach (var e in ortografia) porInicio[e.Inicio] = e;
        foreach (var t in tildes)
        {
            // When both lists flag the same start, the spelling record keeps its type and range,
            // and the accent suggestion is placed before its own suggestions, with duplicates
            // removed.
            if (porInicio.TryGetValue(t.Inicio, out var o))
                porInicio[t.Inicio] = o with { Sugerencias = t.Sugerencias.Concat(o.Sugerencias).Distinct().ToList() };
            else
                porInicio[t.Inicio] = t;
        }
        // The merged list is returned sorted by start position.
        return porInicio.Values.OrderBy(e => e.Inicio).ToList();
    }

    /// <summary>
    /// Compiled once and shared by every call to RevisarTildes.
    /// </summary>
    private static readonly Regex Palabra = new(@"\p{L}+", RegexOptions.Compiled);
}
