using Protocolo.Core.Dominio;
using Protocolo.Core.Motor;

namespace Protocolo.Impresion;

/// <summary>
/// Página de calibración. Marca el primer, el central y el último renglón con texto a
/// ambos márgenes y numera cada renglón junto al margen derecho. Además dibuja el cuadro
/// de impresión y reglas al mm sobre sus cuatro bordes (ver texto de las guías).
/// </summary>
public static class PaginaCalibracion
{
    // Colores de las marcas de medida. Cada uno coincide con el texto y línea que guía.
    public const string Rojo = "#E11D2E";
    public const string Azul = "#1F6FE0";
    public const string Verde = "#0E9F6E";
    public const string Naranja = "#D97706";
    public const string Morado = "#7C3AED";

    public static PaginaProtocolo Crear(GeometriaHoja hoja, Cara cara)
    {
        var p = new PaginaProtocolo { Folio = 0, Cara = cara };
        var g = hoja.De(cara);
        var fuenteTest = new FuenteSpec("Arial", 8);
        var fuentePeq = new FuenteSpec("Arial", 6.5);
        // Right-aligned text ends at this x, which is the right margin measured from the left
        // paper edge.
        double xInterno = hoja.PapelAnchoMm - g.DerechoMm;

        // Distinct removes the repeat when the middle line coincides with another. For example, 2
        // lines give 1, 1, 2, which becomes 1, 2.
        foreach (var n in new[] { 1, hoja.RenglonesPorCara / 2, hoja.RenglonesPorCara }.Distinct())
        {
            double y = hoja.LineaBaseMm(cara, n);
            p.TextosLibres.Add(new TextoLibre(
                $"|◄ renglón {n} — esta letra debe quedar sobre la raya {n}",
                g.IzquierdoMm, y, AlineacionTexto.Izquierda, fuenteTest));
            p.TextosLibres.Add(new TextoLibre(
                $"renglón {n} ►|", xInterno, y, AlineacionTexto.Derecha, fuenteTest));
        }
        // Número de cada renglón, junto al margen derecho.
        for (int n = 1; n <= hoja.RenglonesPorCara; n++)
        {
            // Each number starts 1 mm outside the right margin, so it does not overlap the
            // "renglón n ►|" marks that end exactly on the margin.
            p.TextosLibres.Add(new TextoLibre(
                $"◄{n}", xInterno + 1, hoja.LineaBaseMm(cara, n), AlineacionTexto.Izquierda, fuentePeq));
        }

        // El bloque de referencia con las medidas del perfil queda centrado sobre el cuadro.
        p.TextosLibres.Add(new TextoLibre(
            $"CALIBRACIÓN {cara.ToString().ToUpperInvariant()} · medidas en milímetros (10 mm = 1 cm) · superior {g.SuperiorMm:0.0} · " +
            $"izquierdo {g.IzquierdoMm:0.0} · derecho {g.DerechoMm:0.0} · renglón {hoja.AltoRenglonMm:0.00} · " +
            $"calibración X {g.CalibracionXMm:0.0} / Y {g.CalibracionYMm:0.0}",
            hoja.PapelAnchoMm / 2, Math.Max(8, g.SuperiorMm - 19), AlineacionTexto.Centro, fuentePeq));

        AgregarCuadroYReglas(p, hoja, cara);

        // Escalas cada cm a lo largo del pie y del borde izquierdo.
        for (int x = 10; x < hoja.PapelAnchoMm; x += 10)
            p.TextosLibres.Add(new TextoLibre(
                $"|{x / 10}", x, hoja.PapelAltoMm - 8, AlineacionTexto.Izquierda, fuentePeq));
        // The label sits 3 mm from the left edge, before the first centimetre mark at 10 mm.
        p.TextosLibres.Add(new TextoLibre("cm →", 3, hoja.PapelAltoMm - 8, AlineacionTexto.Izquierda, fuentePeq));
        // This scale starts at 2 cm and stops 10 mm short of the bottom to stay clear of the scale
        // at PapelAltoMm − 8. On 330 mm paper it runs from 2 to 31 cm.
        for (int y = 20; y < hoja.PapelAltoMm - 10; y += 10)
            p.TextosLibres.Add(new TextoLibre(
                $"— {y / 10} cm", 3, y, AlineacionTexto.Izquierda, fuentePeq));

        return p;
    }

    /// <summary>
    /// Marcas para CALCULAR el ajuste. En las reglas de 15 mm: marcas de 1, 5 y 10 mm;
    /// los números van en los mismos colores que las reglas.
    /// </summary>
    private static void AgregarCuadroYReglas(PaginaProtocolo p, GeometriaHoja hoja, Cara cara)
    {
        var g = hoja.De(cara);
        double x0 = g.IzquierdoMm, x1 = hoja.PapelAnchoMm - g.DerechoMm;
        // The bottom of the box is the top margin plus every line at its height. For example, 20
        // mm + 25 × 8 mm = 220 mm.
        double y0 = g.SuperiorMm, y1 = g.SuperiorMm + hoja.RenglonesPorCara * hoja.AltoRenglonMm;
        var fuente = new FuenteSpec("Arial", 5.5);
        var fuenteLeyenda = new FuenteSpec("Arial", 7);

        p.Figuras.Add(new FiguraLibre(TipoFigura.Rectangulo, x0, y0, x1, y1, Rojo, 0.35));

        // Reglas verticales sobre los bordes superior e inferior del cuadro.
        double cerosX = x0 + (x1 - x0) * 0.62;
        // Both vertical rulers share an x at 62 % of the box width. For a box from 30 to 186 mm
        // this is 126.72 mm, with the zero tick on the top edge (blue) or the bottom edge
        // (purple).
        ReglaVertical(p, cerosX, y0, Azul, fuente);
        ReglaVertical(p, cerosX, y1, Morado, fuente);

        // The line is three below the middle, capped at the next-to-last. With 30 lines, min(29,
        // 18) = 18. The rulers sit 3.2 mm below its baseline.
        int linea = Math.Min(hoja.RenglonesPorCara - 1, hoja.RenglonesPorCara / 2 + 3);
        double cerosY = hoja.LineaBaseMm(cara, linea) + 3.2;
        ReglaHorizontal(p, x0, cerosY, Verde, fuente);
        ReglaHorizontal(p, x1, cerosY, Naranja, fuente);

        // Leyenda compacta y pegada al cuadro (justo bajo su borde inferior ROJO) para que
        // no se salga de la hoja: todo el bloque de calibración debe caber entero.
        p.TextosLibres.Add(new TextoLibre(
            "■ CUADRO ROJO = donde se imprime el texto.",
            x0, y1 + 5, AlineacionTexto.Izquierda, fuenteLeyenda, Rojo));
        p.TextosLibres.Add(new TextoLibre(
            "Su esquina de arriba a la izquierda es el inicio del renglón 1.",
            x0, y1 + 8.5, AlineacionTexto.Izquierda, fuenteLeyenda, Rojo));

        double textoY = Math.Max(6, g.SuperiorMm - 44);
        var guias = new[]
        {
            (Color: Azul,
             Texto: "AZUL (arriba): mida de la raya del renglón 1 al borde rojo → corrija «Superior» o «Calibración Y»."),
            (Color: Verde,    Texto: "VERDE (izquierda): mida del margen izquierdo impreso al borde rojo → corrija «Izquierdo» o «Calibración X»."),
            (Color: Naranja,  Texto: "NARANJA (derecha): mida del margen derecho impreso al borde rojo → corrija «Derecho»."),
            (Color: Morado,   Texto: "MORADO (abajo): mida de la raya del último renglón al borde rojo → corrija «Alto del renglón»."),
        };
        foreach (var (color, texto) in guias)
        {
            p.TextosLibres.Add(new TextoLibre(texto, x0, textoY, AlineacionTexto.Izquierda, fuenteLeyenda, color));
            textoY += 4;
        }
    }

    private static void ReglaVertical(PaginaProtocolo p, double x, double yBorde, string color, FuenteSpec f)
    {
        // The ruler spans 15 mm on each side of the edge, with the zero tick lying on the edge
        // itself.
        p.Figuras.Add(new FiguraLibre(TipoFigura.Linea, x, yBorde - 15, x, yBorde + 15, color, 0.25));
        for (int mm = -15; mm <= 15; mm++)
        {
            // This is the half-length of each tick: 3.2 mm at zero, 2.2 at each centimetre, 1.6 at
            // 5 mm and 0.9 otherwise. Labels show the magnitude only, so both sides read 5, 10 and
            // 15.
            double largo = mm == 0 ? 3.2 : mm % 10 == 0 ? 2.2 : mm % 5 == 0 ? 1.6 : 0.9;
            p.Figuras.Add(new FiguraLibre(TipoFigura.Linea, x - largo, yBorde + mm, x + largo, yBorde + mm, color, mm == 0 ? 0.3 : 0.15));
            if (mm != 0 && mm % 5 == 0)
                p.TextosLibres.Add(new TextoLibre($"{Math.Abs(mm)}", x + 2.6, yBorde + mm + 0.9, AlineacionTexto.Izquierda, f, color));
        }
        p.TextosLibres.Add(new TextoLibre("mm", x + 2.6, yBorde - 15.5, AlineacionTexto.Izquierda, f, color));
    }

    private static void ReglaHorizontal(PaginaProtocolo p, double xBorde, double y, string color, FuenteSpec f)
    {
        p.Figuras.Add(new FiguraLibre(TipoFigura.Linea, xBorde - 15, y, xBorde + 15, y, color, 0.25));
        for (int mm = -15; mm <= 15; mm++)
        {
            double largo = mm == 0 ? 3.2 : mm % 10 == 0 ? 2.2 : mm % 5 == 0 ? 1.6 : 0.9;
            p.Figuras.Add(new FiguraLibre(TipoFigura.Linea, xBorde + mm, y - largo, xBorde + mm, y + largo, color, mm == 0 ? 0.3 : 0.15));
            // Only 10 and 15 are labelled, centred 4.4 mm below the ruler.
            if (Math.Abs(mm) >= 10 && mm % 5 == 0)
                p.TextosLibres.Add(new TextoLibre($"{Math.Abs(mm)}", xBorde + mm, y + 4.4, AlineacionTexto.Centro, f, color));
        }
        // The unit label sits 1 mm beyond the ruler's +15 mm end.
        p.TextosLibres.Add(new TextoLibre("mm", xBorde + 16, y + 0.9, AlineacionTexto.Izquierda, f, color));
    }
}
