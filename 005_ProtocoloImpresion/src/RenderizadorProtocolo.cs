/*
 * Draws one protocol page into a DrawingVisual in device-independent units, converting each
 * millimetre measure from the page geometry. OpcionesRender decides whether guides, paper tint,
 * white background and calibration apply. Dibujar paints the background and optional guides first,
 * then pushes one translation so that lines with fill, figures and free texts shift together. Text
 * comes from MedidorTextoWpf, the builder the engine measures with.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Protocolo.Core.Dominio;
using Protocolo.Core.Motor;
using System.Windows.Media.Imaging;

namespace Protocolo.Impresion;

/// <summary>Opciones de renderizado.</summary>
public sealed class OpcionesRender
{
    public EstiloRelleno Relleno { get; init; } = EstiloRelleno.Guiones;
    public bool MostrarGuias { get; init; }
    public bool AplicarCalibracion { get; init; }
    /// <summary>
    /// This extra shift in DIP is added on top of calibration and applies even when
    /// AplicarCalibracion is false.
    /// </summary>
    public Vector CompensacionDip { get; init; } = new(0, 0);
    public bool FondoBlanco { get; init; }

    public static OpcionesRender VistaPrevia(EstiloRelleno relleno) => new() { MostrarGuias = true, Relleno = relleno };
}

/// <summary>
/// Entrada única de dibujo: vista previa, impresora y exportación comparten esta clase,
/// así el resultado y la guía son comparables píxel a píxel.
/// </summary>
public sealed class RenderizadorProtocolo
{
    private static readonly Brush Tinta = Congelar(Brushes.Black);
    private static readonly Brush GuiaRenglon = Congelar(new SolidColorBrush(Color.FromRgb(0xB8, 0xBE, 0xD8)));
    private static readonly Brush GuiaTexto = Congelar(new SolidColorBrush(Color.FromRgb(0x8A, 0x90, 0xB0)));
    private static readonly Brush Papel = Congelar(new SolidColorBrush(Color.FromRgb(251, 250, 243)));

    /// <summary>
    /// Sello "Papel Oficio" que la guía dibuja centrado sobre el título PROTOCOLO.
    /// Se carga una sola vez desde el recurso embebido. No participa del PDF
    /// exportado ni de la impresión, que se hacen sin guías.
    /// </summary>
    private static readonly Lazy<BitmapSource?> SelloPapelOficio = new(() =>
    {
        try
        {
            var src = new BitmapImage();
            src.BeginInit();
            src.UriSource = new Uri("pack://application:,,,/Protocolo.Impresion;component/Recursos/papel-oficio.png");
            // OnLoad decodes the image during EndInit, so a missing or broken resource fails
            // inside the try. Freezing lets the shared bitmap be used from any thread.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.EndInit();
            src.Freeze();
            return src;
        }
        catch { return null; } // recurso ausente o corrupto: la previa no se ve afectada
    });

    public DrawingVisual Dibujar(PaginaProtocolo pagina, GeometriaHoja hoja, FuenteSpec fuente, OpcionesRender op)
    {
        var visual = new DrawingVisual();
        using var dc = visual.RenderOpen();

        var papel = new Size(Unidades.MmADip(hoja.PapelAnchoMm), Unidades.MmADip(hoja.PapelAltoMm));
        // En guía se usa el color de "papel" de la app en vez de blanco puro. El PDF
        // exportado y la impresión real usan blanco o sin fondo.
        dc.DrawRectangle(op.MostrarGuias ? Papel : (op.FondoBlanco ? Brushes.White : Brushes.Transparent),
                         null, new Rect(papel));

        // Guides are drawn before the translation is pushed, so calibration moves only the printed
        // content, never the guide lines.
        if (op.MostrarGuias) DibujarGuias(dc, pagina, hoja);

        var cara = hoja.De(pagina.Cara);
        double dx = op.AplicarCalibracion ? Unidades.MmADip(cara.CalibracionXMm) : 0;
        double dy = op.AplicarCalibracion ? Unidades.MmADip(cara.CalibracionYMm) : 0;
        // One transform wraps all content until the Pop below; with calibration off, only
        // CompensacionDip moves it.
        dc.PushTransform(new TranslateTransform(dx + op.CompensacionDip.X, dy + op.CompensacionDip.Y));

        foreach (var linea in pagina.Lineas)
            DibujarLinea(dc, linea, pagina.Cara, hoja, fuente, op.Relleno);

        foreach (var fig in pagina.Figuras)
            DibujarFigura(dc, fig);

        foreach (var t in pagina.TextosLibres)
            DibujarTextoLibre(dc, t, fuente);

        dc.Pop();
        return visual;
    }

    private static void DibujarLinea(DrawingContext dc, LineaProtocolo linea, Cara cara,
        GeometriaHoja hoja, FuenteSpec fuente, EstiloRelleno relleno)
    {
        if (linea.Palabras.Count == 0) return;

        double izq = Unidades.MmADip(hoja.De(cara).IzquierdoMm);
        double uso = Unidades.MmADip(hoja.AnchoUtilMm(cara));
        // This is the baseline of the line's row plus its own vertical offset. Each word is later
        // placed at baseY minus its Baseline, so the glyph baselines sit on it.
        double baseY = Unidades.MmADip(hoja.LineaBaseMm(cara, linea.Renglon) + linea.DesplazamientoVerticalMm);

        var fts = linea.Palabras.Select(p => MedidorTextoWpf.Crear(p, fuente, Tinta)).ToList();
        double espacio = MedidorTextoWpf.Crear(" ", fuente, Tinta).WidthIncludingTrailingWhitespace;
        double ancho = fts.Sum(ft => ft.WidthIncludingTrailingWhitespace);

        // The gap between words is a normal space unless the line is justified and has at least
        // two words. With usable width 600, words 500 wide and five words, each gap is (600 - 500)
        // / 4 = 25. A result under half a space, including negative ones when the words overflow,
        // falls back to one space.
        double extra = espacio;
        if (linea.Justificada && fts.Count > 1)
        {
            extra = (uso - ancho) / (fts.Count - 1);
            if (extra < espacio * 0.5) extra = espacio; // nunca comprimir tanto que se toquen
        }

        double x = izq;
        foreach (var ft in fts)
        {
            dc.DrawText(ft, new Point(x, baseY - ft.Baseline));
            x += ft.WidthIncludingTrailingWhitespace + extra;
        }

        // Relleno hasta el final de la línea.
        if (linea.Rellenar && relleno != EstiloRelleno.Ninguno)
        {
            // After the loop, x carries one trailing gap; removing it and adding a plain space
            // puts fin one space after the last word. Fill is drawn only if more than one space
            // remains before the right margin.
            double fin = x - extra + espacio;
            double limite = izq + uso;
            if (limite - fin > espacio)
            {
                if (relleno == EstiloRelleno.Linea)
                {
                    var pen = new Pen(Tinta, 0.75);
                    pen.Freeze();
                    // The rule is raised 0.28 of the font size above the baseline, and return ends
                    // the method since nothing else is drawn.
                    double yLinea = baseY - Unidades.PtADip(fuente.TamanoPt) * 0.28;
                    dc.DrawLine(pen, new Point(fin, yLinea), new Point(limite, yLinea));
                    return;
                }

                var guion = MedidorTextoWpf.Crear("-", fuente, Tinta);
                double anchoGuion = guion.WidthIncludingTrailingWhitespace;
                // Only whole dashes are drawn, and the string is right-aligned to the margin, so
                // any leftover lies next to the text: 50 DIP of room with 6 DIP dashes gives 8
                // dashes.
                int cantidad = (int)Math.Floor((limite - fin) / anchoGuion);
                if (cantidad > 0)
                {
                    var guiones = MedidorTextoWpf.Crear(new string('-', cantidad), fuente, Tinta);
                    dc.DrawText(guiones, new Point(limite - guiones.WidthIncludingTrailingWhitespace, baseY - guiones.Baseline));
                }
            }
        }
    }

    private static void DibujarTextoLibre(DrawingContext dc, TextoLibre t, FuenteSpec fuenteBase)
    {
        var ft = MedidorTextoWpf.Crear(t.Texto, t.Fuente ?? fuenteBase, t.ColorHex is { } c ? Pincel(c) : Tinta);
        double x = Unidades.MmADip(t.XMm);
        // XMm is the left edge, centre or right edge depending on alignment, and the text's
        // baseline lands on LineaBaseMm.
        double xInicio = t.Alineacion switch
        {
            AlineacionTexto.Centro => x - ft.WidthIncludingTrailingWhitespace / 2,
            AlineacionTexto.Derecha => x - ft.WidthIncludingTrailingWhitespace,
            _ => x
        };
        dc.DrawText(ft, new Point(xInicio, Unidades.MmADip(t.LineaBaseMm) - ft.Baseline));
    }

    private static void DibujarFigura(DrawingContext dc, FiguraLibre f)
    {
        var pen = new Pen(Pincel(f.ColorHex), Unidades.MmADip(f.GrosorMm));
        pen.Freeze();
        var p1 = new Point(Unidades.MmADip(f.X1Mm), Unidades.MmADip(f.Y1Mm));
        var p2 = new Point(Unidades.MmADip(f.X2Mm), Unidades.MmADip(f.Y2Mm));
        // A Rect built from two corners accepts them in any order; any other figure type is drawn
        // as a line.
        if (f.Tipo == TipoFigura.Rectangulo)
            dc.DrawRectangle(null, pen, new Rect(p1, p2));
        else
            dc.DrawLine(pen, p1, p2);
    }

    private static Brush Pincel(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    private static void DibujarGuias(DrawingContext dc, PaginaProtocolo pagina, GeometriaHoja hoja)
    {
        var cara = hoja.De(pagina.Cara);
        var pen = new Pen(GuiaRenglon, 0.8);
        pen.Freeze();
        double izq = Unidades.MmADip(cara.IzquierdoMm);
        double der = Unidades.MmADip(hoja.PapelAnchoMm - cara.DerechoMm);
        var fuenteGuia = new FuenteSpec("Times New Roman", 9);

        // Rows are numbered from 1 to RenglonesPorCara. Each number is right-aligned 1.5 mm left
        // of the margin, starts at least 1 mm from the paper edge, and has its baseline on the row
        // rule.
        for (int r = 1; r <= hoja.RenglonesPorCara; r++)
        {
            double y = Unidades.MmADip(hoja.RayaRenglonMm(pagina.Cara, r));
            dc.DrawLine(pen, new Point(izq, y), new Point(der, y));

            var numero = MedidorTextoWpf.Crear(r.ToString(), fuenteGuia, Tinta);
            double xInicio = Math.Max(Unidades.MmADip(1), izq - Unidades.MmADip(1.5) - numero.WidthIncludingTrailingWhitespace);
            dc.DrawText(numero, new Point(xInicio, y - numero.Baseline));
        }

        // Recuadro del área de texto. En la cara Vuelto arranca en la raya del primer
        // renglón; en Protocolo, en el margen superior.
        double arriba = pagina.Cara == Cara.Vuelto
            ? Unidades.MmADip(hoja.RayaRenglonMm(Cara.Vuelto, 1))
            : Unidades.MmADip(cara.SuperiorMm);
        double abajo = Unidades.MmADip(hoja.RayaRenglonMm(pagina.Cara, hoja.RenglonesPorCara));
        dc.DrawRectangle(null, pen, new Rect(new Point(izq, arriba), new Point(der, abajo)));

        // Frente gets the PROTOCOLO title 8 mm above the box plus the seal. Every other face gets
        // VUELTO 12 mm above the box, kept at least 3 mm from the top.
        if (pagina.Cara == Cara.Frente)
        {
            var etiqueta = MedidorTextoWpf.Crear("PROTOCOLO",
                new FuenteSpec("Times New Roman", 12), GuiaTexto);
            double ex = Unidades.MmADip(hoja.PapelAnchoMm / 2) - etiqueta.Width / 2;
            dc.DrawText(etiqueta, new Point(ex, arriba - Unidades.MmADip(8)));
            // Sello "Papel Oficio" centrado sobre el título PROTOCOLO.
            DibujarSelloPapelOficio(dc, hoja, arriba - Unidades.MmADip(8));
        }
        else
        {
            var etiqueta = MedidorTextoWpf.Crear("VUELTO",
                new FuenteSpec("Times New Roman", 12), GuiaTexto);
            double ex = Unidades.MmADip(hoja.PapelAnchoMm / 2) - etiqueta.Width / 2;
            double ey = Math.Max(Unidades.MmADip(3), arriba - Unidades.MmADip(12));
            dc.DrawText(etiqueta, new Point(ex, ey));
        }
    }

    /// <summary>Centra el sello "Papel Oficio" sobre el título PROTOCOLO, sin pasar del borde superior.</summary>
    private static void DibujarSelloPapelOficio(DrawingContext dc, GeometriaHoja hoja, double yTitulo)
    {
        var sello = SelloPapelOficio.Value;
        if (sello is null || sello.PixelWidth == 0) return;

        // El alto se deriva de la proporción real de la imagen para no deformar.
        double proporcion = (double)sello.PixelHeight / sello.PixelWidth;

        double margenSuperior = Unidades.MmADip(4);
        double separacion = Unidades.MmADip(2);
        double yBase = yTitulo - separacion;

        // Width is 55% of the paper, capped at 110 mm: a 216 mm sheet gives 118.8, which is capped
        // to 110.
        double ancho = Unidades.MmADip(Math.Min(110, hoja.PapelAnchoMm * 0.55));
        double alto = ancho * proporcion;

        // Si no cabe entre el borde superior y el título, se achica proporcionalmente.
        if (yBase - alto < margenSuperior)
        {
            alto = yBase - margenSuperior;
            ancho = alto / proporcion;
        }

        // A seal under 6 mm tall is skipped, including a negative height when the title is too
        // close to the top.
        if (alto < Unidades.MmADip(6)) return; // demasiado pequeño; no se dibuja

        double xIzq = Unidades.MmADip(hoja.PapelAnchoMm / 2) - ancho / 2;
        dc.DrawImage(sello, new Rect(xIzq, yBase - alto, ancho, alto));
    }

    private static Brush Congelar(Brush b)
    {
        // Frozen brushes are read-only and shareable; others pass through unchanged.
        if (b.CanFreeze && !b.IsFrozen) b.Freeze();
        return b;
    }
}
