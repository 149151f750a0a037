using Protocolo.Core.Dominio;

namespace Protocolo.Core.Motor;

/// <summary>Hoja que genera el motor: una cara de un folio con sus líneas.</summary>
public sealed class PaginaProtocolo
{
    public required int Folio { get; init; }
    public required Cara Cara { get; init; }
    public List<LineaProtocolo> Lineas { get; } = new();

    /// <summary>Título legible de la página (para herramientas de exhibición).</summary>
    public string Titulo => $"Folio {Folio} — {(Cara == Cara.Frente ? "Frente" : "Vuelto")}";

    /// <summary>Textos libres colocados en la hoja.</summary>
    public List<TextoLibre> TextosLibres { get; } = new();

    /// <summary>Figuras colocadas en la hoja libre. Vacía salvo que llegara una figura.</summary>
    public List<FiguraLibre> Figuras { get; } = new();
}

/// <summary>Opciones de proceso.</summary>
public sealed class OpcionesProceso
{
    /// <summary>Cara en la que arranca la ruta del texto continuo.</summary>
    public Cara CaraInicio { get; init; } = Cara.Frente;
    /// <summary>Renglón de inicio dentro de la hoja (1-based). Default 1.</summary>
    public int RenglonInicio { get; init; } = 1;
    /// <summary>Folio de inicio del protocolo.</summary>
    public int FolioInicio { get; init; } = 1;
    /// <summary>true = flujo de continuo sin encabezado. false = parrafeo por renglón.</summary>
    public bool TextoCorrido { get; init; } = true;
    /// <summary>Justificación de líneas medias (izquierda..derecha). El renglón de cierre queda a la izquierda.</summary>
    public bool Justificar { get; init; } = true;
    /// <summary>Estilo de relleno del renglón de cierre.</summary>
    public EstiloRelleno Relleno { get; init; } = EstiloRelleno.Guiones;
}

/// <summary>Resultado del proceso.</summary>
public sealed class ResultadoProceso
{
    /// <summary>
    /// Only faces that received at least one line are listed, except that empty input yields the
    /// starting face with no lines.
    /// </summary>
    public required IReadOnlyList<PaginaProtocolo> Paginas { get; init; }   // SOLO caras con texto
    public required PosicionProtocolo Inicio { get; init; }
    public required PosicionProtocolo Fin { get; init; }       // último renglón usado
    public required PosicionProtocolo Siguiente { get; init; } // primera posición libre
    /// <summary>Hojas físicas lógicas tocadas (cada par Frente-Vuelto = 1).</summary>
    public int HojasUtilizadas => Fin.Folio - Inicio.Folio + 1;
    /// <summary>Caras realmente usadas.</summary>
    public int CarasUtilizadas => Paginas.Count;
    /// <summary>
    /// Counts the rows of every listed face, which equals the number of lines placed.
    /// </summary>
    public int TotalRenglones => Paginas.Sum(p => p.Lineas.Count);
}

/// <summary>
/// Motor de protocolo: Texto -> Normalización -> Palabras -> líneas medidas ->
/// paginación por caras. Mediciones desde el modelo, nunca desde UIA, render ni impresora.
/// El renglón de cierre queda a la izquierda.
/// </summary>
public sealed class MotorProtocolo
{
    private readonly IMedidorTexto _medidor;
    public MotorProtocolo(IMedidorTexto medidor) => _medidor = medidor;

    public ResultadoProceso Procesar(string texto, GeometriaHoja hoja, FuenteSpec fuente, OpcionesProceso op)
    {
        // Rows are 1-based and must fall on the face, and folios start at 1.
        if (op.RenglonInicio < 1 || op.RenglonInicio > hoja.RenglonesPorCara)
            throw new ArgumentOutOfRangeException(nameof(op), $"El renglón de inicio debe estar entre 1 y {hoja.RenglonesPorCara}.");
        if (op.FolioInicio < 1)
            throw new ArgumentOutOfRangeException(nameof(op), "El folio de inicio debe ser 1 o mayor.");

        // Widths are cached by exact string, so repeated words and the prefixes tried while
        // splitting are measured once per call.
        var cache = new Dictionary<string, double>(StringComparer.Ordinal);
        double Ancho(string s) { if (!cache.TryGetValue(s, out var w)) { w = _medidor.AnchoMm(s, fuente); cache[s] = w; } return w; }
        double anchoEspacio = Ancho(" "); // 1 espacio ASCII exacto.

        var paginas = new List<PaginaProtocolo>();
        int folio = op.FolioInicio; var cara = op.CaraInicio; int renglon = op.RenglonInicio;
        var pagina = new PaginaProtocolo { Folio = folio, Cara = cara };
        void Salto()  // corte de página en fin de cara.
        {
            // The face turns only after its last row. Frente keeps the folio, and Vuelto moves to
            // Frente of the next folio. With 25 rows, row 25 of Vuelto on folio 3 goes to row 1 of
            // Frente on folio 4. The finished face always holds lines, since Salto runs only after
            // a line is added.
            if (++renglon <= hoja.RenglonesPorCara) return;
            paginas.Add(pagina);
            if (cara == Cara.Frente) cara = Cara.Vuelto; else { cara = Cara.Frente; folio++; }
            renglon = 1;
            pagina = new PaginaProtocolo { Folio = folio, Cara = cara };
        }

        // This is captured before any line is placed, so empty text still reports where it would
        // have started.
        var inicio = new PosicionProtocolo(folio, cara, renglon);  // antes de colocar nada
        PosicionProtocolo? fin = null;

        foreach (var parrafo in NormalizadorTexto.Parrafos(texto, op.TextoCorrido))
        {
            var cola = new Queue<string>(parrafo);
            while (cola.Count > 0)
            {
                // The width is read per line because it depends on the face, which can change
                // inside a paragraph.
                double maximo = hoja.AnchoUtilMm(cara);
                var linea = new List<string>();
                double acumulado = 0;
                while (cola.Count > 0)
                {
                    string w = cola.Peek();
                    double wancho = Ancho(w);
                    // The first word of a line takes no leading space.
                    double candidato = linea.Count == 0 ? wancho : acumulado + anchoEspacio + wancho;
                    // The small tolerance keeps rounding in measured widths from pushing out a
                    // word that fits exactly.
                    if (candidato <= maximo + 0.01)
                    {
                        linea.Add(cola.Dequeue());  // entero a la derecha: pieza indivisible
                        acumulado = candidato;
                        continue;
                    }
                    // The word stays queued and opens the next line.
                    if (linea.Count > 0) break;     // la palabra no cabe: cierra la línea
                    // No cabe sola en la línea: se parte en lo que quepa y el resto pasa a la siguiente.
                    var (head, tail) = PartirPalabra(w, maximo, Ancho);
                    // The head always has at least one character, so each pass consumes something
                    // and the loop ends even when one character is wider than the line.
                    cola.Dequeue(); linea.Add(head);
                    // The queue is rebuilt so the remainder comes first and is measured again on
                    // the next line, where it may be split again.
                    if (tail.Length > 0) { var q = new Queue<string>(); q.Enqueue(tail); foreach (var r in cola) q.Enqueue(r); cola = q; }
                    break;
                }
                // A paragraph's last line closes it: never justified, and filled unless the style
                // is Ninguno. A one-word line is never justified.
                bool cierre = cola.Count == 0;  // última línea: sin salto
                pagina.Lineas.Add(new LineaProtocolo(renglon, linea,
                    justificar: op.Justificar && !cierre && linea.Count > 1,
                    conRelleno: cierre && op.Relleno != EstiloRelleno.Ninguno,
                    offsetMm: 0));
                // Fin is recorded before Salto advances the row.
                fin = new PosicionProtocolo(folio, cara, renglon);
                Salto();
            }
        }
        // After Salto the current face may be new and empty, and then it is dropped.
        if (pagina.Lineas.Count > 0) paginas.Add(pagina);
        if (paginas.Count == 0) paginas.Add(pagina); // texto vacío: emite la inicial sin líneas
        // This is the row after the last line, already on the next face or folio when that line
        // used the face's final row.
        var primeraLibre = new PosicionProtocolo(folio, cara, renglon);
        // With no lines placed, both Fin and Siguiente equal Inicio.
        return new ResultadoProceso { Paginas = paginas, Inicio = inicio, Fin = fin ?? inicio, Siguiente = primeraLibre };
    }

    /// <summary>Entrelínea: línea única desplazada a la posición pedida, sin puntos.</summary>
    public static PaginaProtocolo Entrelinea(string texto, Cara cara, int renglon, int folio, GeometriaHoja hoja)
    {
        var pagina = new PaginaProtocolo { Folio = folio, Cara = cara };
        // In continuous mode all words form one paragraph, so the whole text goes on one row
        // without wrapping. Empty text gives an empty line.
        var partes = NormalizadorTexto.Parrafos(texto, corrido: true).FirstOrDefault() ?? Array.Empty<string>();
        pagina.Lineas.Add(new LineaProtocolo(renglon, partes, justificar: false, conRelleno: false,
            offsetMm: -hoja.DesplazamientoEntrelineaMm)); // el texto sube dentro del renglón
        return pagina;
    }

    /// <summary>Parte una palabra mayor que la línea: la cabeza es el prefijo más largo que cabe (al menos un carácter).</summary>
    private static (string head, string tail) PartirPalabra(string w, double maximo, Func<string, double> ancho)
    {
        // Starting at one keeps the head from ever being empty. If "abcd" fits and "abcde" does
        // not, "abcdefg" gives ("abcd", "efg").
        int n = 1;
        while (n < w.Length && ancho(w[..(n + 1)]) <= maximo) n++;
        return (w[..n], w[n..]);
    }
}
