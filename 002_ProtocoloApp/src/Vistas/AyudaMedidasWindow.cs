/*
 * Builds a read-only help window that explains the print-position measurements in millimetres, the
 * meaning of the X and Y signs, and a calibration procedure. The constructor appends blocks to one
 * FlowDocument in a fixed order, so the order of the helper calls is the order shown on screen.
 * The helpers each add one kind of block: headings, paragraphs, bulleted or numbered lists, and
 * shaded example boxes. Dibujo, with Flecha and Texto, draws a diagram on a Canvas that is
 * embedded as a block. The finished document becomes the window content inside a scroll viewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Protocolo.App.Vistas;

/// <summary>Ayuda práctica para ajustar la posición de impresión: explica X e Y,
/// el signo más y el signo menos, e incluye dibujos.</summary>
public sealed class AyudaMedidasWindow : Window
{
    /// <summary>
    /// These frozen-colour brushes are static and shared by every instance. Azul is used for
    /// headings and diagram labels, Rojo for the negative direction and for the answer label in
    /// examples, and Verde for the positive direction.
    /// </summary>
    private static readonly Brush Azul = new SolidColorBrush(Color.FromRgb(31, 58, 104));
    private static readonly Brush Rojo = new SolidColorBrush(Color.FromRgb(179, 38, 30));
    private static readonly Brush Verde = new SolidColorBrush(Color.FromRgb(27, 127, 59));

    public AyudaMedidasWindow(Window duenio)
    {
        Title = "Ayuda — cómo ajustar las medidas";
        Owner = duenio;
        Width = 820;
        Height = 760;
        // If duenio is null, there is no owner to centre on, so the window centres on the screen
        // instead.
        WindowStartupLocation = duenio is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

        // An infinite ColumnWidth keeps the document in a single column across the full viewer
        // width, so the text is not split into side-by-side columns.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            PagePadding = new Thickness(28, 20, 28, 28),
            ColumnWidth = double.PositiveInfinity,
            Background = Brushes.White
        };

        H(doc, "");
        P(doc, "");

        H2(doc, "");
        Lista(doc, new[]
        {
            "Todas las casillas están en milímetros. No son centímetros, ni pulgadas, ni kilómetros. 🙂",
            "1 centímetro = 10 milímetros. Ejemplo: 5,4 cm se escribe 54.",
            "En una regla escolar, el milímetro es la rayita más pequeña.",
            "Puede usar decimales: 2,5 significa dos milímetros y medio."
        });

        H2(doc, "");
        // BlockUIContainer lets the Canvas drawing sit as an ordinary block between this heading
        // and the list that follows it.
        doc.Blocks.Add(new BlockUIContainer(Dibujo()) { Margin = new Thickness(0, 4, 0, 8) });
        Lista(doc, new[]
        {
            "X = de lado (izquierda ↔ derecha).  X positivo (+) mueve todo a la DERECHA.  X negativo (−) lo mueve a la IZQUIERDA.",
            "Y = de arriba a abajo (↕).  Y positivo (+) mueve todo hacia ABAJO.  Y negativo (−) lo mueve hacia ARRIBA.",
            "El signo menos se escribe con el guion del teclado: -3 significa «3 mm hacia arriba» (en Y) o «3 mm a la izquierda» (en X)."
        });

        H2(doc, "");
        Lista(doc, new[]
        {
            "Superior: desde el borde de ARRIBA del papel hasta donde empieza el renglón 1.",
            "Izquierdo / Derecho: el espacio en blanco a cada lado del texto.",
            "Frente y Vuelto tienen medidas propias, porque al voltear la hoja los márgenes se invierten.",
            "Alto del renglón: la distancia entre una raya y la siguiente. Mídala así: mida desde la raya 1 hasta la raya 11 y divida entre 10. Ejemplo: 83 mm ÷ 10 = 8,3 mm.",
            "Renglones por cara: cuántas rayas tiene la hoja (en Costa Rica normalmente 30).",
            "Elevación del texto: cuánto «flotan» las letras sobre la raya (1 a 1,5 mm está bien)."
        });

        H2(doc, "");
        Numerada(doc, new[]
        {
            "Ponga una hoja de protocolo EN BLANCO en la bandeja, con el frente hacia donde imprime su impresora.",
            "Presione «Imprimir calibración frente».",
            "Mire la hoja: la frase «◄ renglón 1» debe quedar SENTADA sobre la raya 1, como una persona sentada en una banca.",
            "Además, cada número pequeño ◄1, ◄2, ◄3… de la derecha debe quedar junto a su raya.",
            "Si quedó corrido, tome una regla y mida CUÁNTOS milímetros le faltó o le sobró.",
            "Use el botón «Corregir con lo que medí» y escriba lo que midió. El programa hace la suma por usted.",
            "Vuelva a imprimir la calibración hasta que quede bien. Después haga lo mismo con el VUELTO."
        });

        H2(doc, "");
        // Every example passes Rojo, and that colour only affects the "Qué hago" label, not the
        // situation text.
        Ejemplo(doc, "Las letras quedaron 5 mm MÁS ABAJO de la raya.",
            "Hay que subirlas 5 mm → Calibración Y = -5", Rojo);
        Ejemplo(doc, "Las letras quedaron 3 mm MÁS ARRIBA de la raya.",
            "Hay que bajarlas 3 mm → Calibración Y = 3", Rojo);
        Ejemplo(doc, "El texto empezó 4 mm MÁS A LA DERECHA de donde debía.",
            "Hay que moverlo 4 mm a la izquierda → Calibración X = -4", Rojo);
        Ejemplo(doc, "El renglón 1 quedó perfecto, pero el renglón 30 quedó 6 mm más abajo.",
            "No es calibración: el alto del renglón es muy grande. Mida de la raya 1 a la 11 y divida entre 10 (por ejemplo 8,3 en vez de 8,5).", Rojo);
        Ejemplo(doc, "Las letras de TODOS los renglones quedan exactamente una raya más abajo.",
            "Súbalas el alto de un renglón: Calibración Y = -8,5 (o el alto que tenga su hoja).", Rojo);

        H2(doc, "");
        Lista(doc, new[]
        {
            "Calibre primero Y (arriba/abajo), luego X (los lados).",
            "Haga cambios pequeños: de 1 en 1 o de 2 en 2 milímetros.",
            "Cada impresora se calibra una vez y queda guardada en su perfil (botón «Impresoras»).",
            "Si cambia de impresora, cree un perfil nuevo para ella: no use la calibración de otra."
        });

        // The document is assigned only after all blocks have been added. Auto shows the vertical
        // scroll bar only when the content is taller than the 760-pixel window.
        Content = new FlowDocumentScrollViewer { Document = doc, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
    }

    // ---------- dibujo ----------

    private static UIElement Dibujo()
    {
        // The canvas has a fixed 640 by 230 size, and every child below uses absolute coordinates
        // inside it. The sheet occupies x 20 to 190 and y 5 to 225.
        var canvas = new Canvas { Width = 640, Height = 230 };

        var hoja = new Rectangle { Width = 170, Height = 220, Stroke = Brushes.Gray, StrokeThickness = 1.5, Fill = Brushes.White };
        Canvas.SetLeft(hoja, 20); Canvas.SetTop(hoja, 5);
        canvas.Children.Add(hoja);

        for (int i = 0; i < 9; i++)
        {
            var raya = new Line { X1 = 45, X2 = 175, Y1 = 60 + i * 18, Y2 = 60 + i * 18, Stroke = new SolidColorBrush(Color.FromRgb(184, 190, 216)) };
            canvas.Children.Add(raya);
        }
        Texto(canvas, "Superior", 70, 22, Azul, 11);
        // This short vertical line runs from the sheet's top edge (y 5) down to just above the
        // "renglón 1" label at y 44, to picture the top margin.
        canvas.Children.Add(new Line { X1 = 60, X2 = 60, Y1 = 6, Y2 = 42, Stroke = Azul, StrokeThickness = 1.5 });
        Texto(canvas, "Texto del renglón 1", 48, 44, Brushes.Black, 10);

        // X: de izquierda a derecha
        Flecha(canvas, 250, 70, 400, 70, Verde); // X positivo →
        Flecha(canvas, 400, 70, 250, 70, Rojo);  // ← X negativo
        Texto(canvas, "X (los lados)", 285, 45, Brushes.Black, 13, true);
        Texto(canvas, "X negativo (−)", 230, 80, Rojo, 12);
        Texto(canvas, "X positivo (+)", 345, 80, Verde, 12);
        Texto(canvas, "← izquierda      derecha →", 250, 98, Brushes.Gray, 11);

        // Y: de arriba abajo
        Flecha(canvas, 520, 120, 520, 10, Rojo);  // ↑ Y negativo
        // Canvas y grows downward, so the green arrow going from y 120 to 225 points down. This
        // matches the text saying that positive Y moves the print lower.
        Flecha(canvas, 520, 120, 520, 225, Verde); // ↓ Y positivo
        Texto(canvas, "Y (arriba / abajo)", 540, 105, Brushes.Black, 13, true);
        Texto(canvas, "Y negativo (−) = sube ↑", 540, 20, Rojo, 12);
        Texto(canvas, "Y positivo (+) = baja ↓", 540, 200, Verde, 12);

        Texto(canvas, "Todo en milímetros:  10 mm = 1 cm", 230, 160, Azul, 13, true);
        return canvas;
    }

    private static void Flecha(Canvas c, double x1, double y1, double x2, double y2, Brush color)
    {
        c.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = color, StrokeThickness = 2.5 });
        // Atan2 gives the shaft's direction from start to tip. Each head stroke goes back from the
        // tip by largo, rotated ±0.5 rad. For the arrow from (250,70) to (400,70): ang = 0, so the
        // strokes end near (391.2, 65.2) and (391.2, 74.8).
        double ang = Math.Atan2(y2 - y1, x2 - x1);
        const double largo = 10;
        foreach (double giro in new[] { 0.5, -0.5 })
            c.Children.Add(new Line { X1 = x2, Y1 = y2, X2 = x2 - largo * Math.Cos(ang + giro), Y2 = y2 - largo * Math.Sin(ang + giro), Stroke = color, StrokeThickness = 2.5 });
    }

    private static void Texto(Canvas c, string t, double x, double y, Brush color, double tam, bool negrita = false)
    {
        // The optional negrita flag selects SemiBold, not Bold, matching the weight used by the
        // document headings.
        var tb = new TextBlock { Text = t, Foreground = color, FontSize = tam, FontWeight = negrita ? FontWeights.SemiBold : FontWeights.Normal };
        Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y);
        c.Children.Add(tb);
    }

    // ---------- texto ----------

    private static void H(FlowDocument d, string t) =>
        d.Blocks.Add(new Paragraph(new Run(t)) { FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Azul, Margin = new Thickness(0, 0, 0, 6) });

    /// <summary>
    /// H2 differs from H by its smaller size and a 14-unit top margin, which separates each section
    /// from the previous one.
    /// </summary>
    private static void H2(FlowDocument d, string t) =>
        d.Blocks.Add(new Paragraph(new Run(t)) { FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Azul, Margin = new Thickness(0, 14, 0, 4) });

    private static void P(FlowDocument d, string t) =>
        d.Blocks.Add(new Paragraph(new Run(t)) { Margin = new Thickness(0, 0, 0, 6) });

    /// <summary>
    /// Lista and Numerada build the same structure through ListaDe and differ only in the marker
    /// style: disc bullets versus decimal numbers.
    /// </summary>
    private static void Lista(FlowDocument d, params string[] items) =>
        d.Blocks.Add(ListaDe(TextMarkerStyle.Disc, items));

    private static void Numerada(FlowDocument d, params string[] items) =>
        d.Blocks.Add(ListaDe(TextMarkerStyle.Decimal, items));

    /// <summary>
    /// Each string is wrapped in its own Paragraph inside a ListItem, because a ListItem holds
    /// blocks rather than plain text. An empty array yields a list with no items.
    /// </summary>
    private static List ListaDe(TextMarkerStyle estilo, string[] items)
    {
        var lista = new List { MarkerStyle = estilo, Margin = new Thickness(0, 2, 0, 4) };
        foreach (var i in items) lista.ListItems.Add(new ListItem(new Paragraph(new Run(i)) { Margin = new Thickness(0, 2, 0, 2) }));
        return lista;
    }

    /// <summary>
    /// Produces one shaded paragraph in which a LineBreak splits the "Pasó:" situation and the "Qué
    /// hago:" answer onto two lines inside the same box.
    /// </summary>
    private static void Ejemplo(FlowDocument d, string situacion, string solucion, Brush color)
    {
        var p = new Paragraph
        {
            Margin = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(10, 6, 10, 6),
            Background = new SolidColorBrush(Color.FromRgb(244, 246, 250))
        };
        p.Inlines.Add(new Run("Pasó: ") { FontWeight = FontWeights.SemiBold });
        p.Inlines.Add(new Run(situacion));
        p.Inlines.Add(new LineBreak());
        p.Inlines.Add(new Run("Qué hago: ") { FontWeight = FontWeights.SemiBold, Foreground = color });
        p.Inlines.Add(new Run(solucion));
        d.Blocks.Add(p);
    }
}
