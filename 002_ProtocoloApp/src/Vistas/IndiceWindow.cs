/*
 * Shows a read-only index of a protocol book's deeds, bound to the Tabla grid, and can export or
 * print it. Both actions read the book and deed list captured by the constructor. Export writes
 * every deed as one semicolon-separated CSV line. Printing builds a five-column FlowDocument table
 * that skips deeds in the NoPaso state, so the printout can have fewer rows than the CSV.
 */
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;
using Protocolo.Core.Dominio;

namespace Protocolo.App.Vistas;

public partial class IndiceWindow : Window {
    private readonly LibroProtocolo _libro;
    private readonly IReadOnlyList<Escritura> _escrituras;

    public IndiceWindow(Window duenio, LibroProtocolo libro, IReadOnlyList<Escritura> escrituras) {
        InitializeComponent();
        Owner = duenio;
        _libro = libro;
        _escrituras = escrituras;
        TxtTitulo.Text = $"Índice de instrumentos — Libro {libro.Numero}";
        Tabla.ItemsSource = escrituras;
    }

    private void Exportar_Click(object sender, RoutedEventArgs e) {
        SaveFileDialog dlg = new SaveFileDialog {
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"Indice_Libro_{_libro.Numero}.csv"
        };
        // A cancelled or closed dialog returns before anything is built or written.
        if (dlg.ShowDialog(this) != true) return;
        var sb = new System.Text.StringBuilder();
        // The header has twelve columns, matching the twelve values joined for each deed below.
        // Free-text fields go through Csv so embedded semicolons or quotes do not split a column.
        sb.AppendLine("Tomo;No.;Fecha;Hora;Instrumento;Otorgantes;Cuantía;Folios;Estado;Testimonios;Índice remitido;Fecha remisión");
        foreach (Escritura x in _escrituras)
            sb.AppendLine(string.Join(';',
                _libro.Numero, x.Numero, x.Fecha.ToString("dd/MM/yyyy"), x.Fecha.ToString("HH:mm"),
                Csv(x.Acto), Csv(x.Otorgantes), Csv(x.Cuantia), Csv(x.FoliosTexto), x.Estado,
                x.TestimoniosExpedidos, x.IndiceRemitido ? "Sí" : "No",
                x.FechaRemisionIndice?.ToString("dd/MM/yyyy") ?? ""));
        // UTF8Encoding(true) writes a byte-order mark so the accented headers and data decode as
        // UTF-8.
        System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e) {
        PrintDialog dlg = new PrintDialog();
        if (dlg.ShowDialog() != true) return;
        var doc = new System.Windows.Documents.FlowDocument {
            FontFamily = new System.Windows.Media.FontFamily("Times New Roman"), FontSize = 11, PagePadding = new Thickness(60),
            ColumnWidth = double.PositiveInfinity, PageWidth = dlg.PrintableAreaWidth, PageHeight = dlg.PrintableAreaHeight
        };
        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Bold(
            new System.Windows.Documents.Run($"ÍNDICE DE INSTRUMENTOS — LIBRO {_libro.Numero}"))) { TextAlignment = TextAlignment.Center, FontSize = 14 });
        var tabla = new System.Windows.Documents.Table { CellSpacing = 0, BorderBrush = System.Windows.Media.Brushes.Black, BorderThickness = new Thickness(0.5) };
        // These five widths line up with the five cells that each Fila call produces.
        foreach (double w in new[] { 40, 75, 170, 260, 70 }) tabla.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(w) });
        var rg = new System.Windows.Documents.TableRowGroup();
        rg.Rows.Add(Fila(true, "No.", "Fecha", "Instrumento", "Otorgantes", "Folios"));
        foreach (Escritura x in _escrituras.Where(x => x.Estado != EstadoEscritura.NoPaso))
            rg.Rows.Add(Fila(false, x.Numero.ToString(), x.Fecha.ToString("dd-MMM-yy"), x.Acto, x.Otorgantes, x.FoliosTexto));
        tabla.RowGroups.Add(rg);
        doc.Blocks.Add(tabla);
        dlg.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, $"Índice libro {_libro.Numero}");
    }

    /// <summary>
    /// Each string becomes one bordered cell, and the header row is bold.
    /// </summary>
    private static System.Windows.Documents.TableRow Fila(bool encabezado, params string[] celdas) {
        var fila = new System.Windows.Documents.TableRow();
        foreach (string c in celdas) {
            var p = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(c)) { Margin = new Thickness(3) };
            if (encabezado) p.FontWeight = FontWeights.Bold;
            fila.Cells.Add(new System.Windows.Documents.TableCell(p) { BorderBrush = System.Windows.Media.Brushes.Black, BorderThickness = new Thickness(0.5) });
        }
        return fila;
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quote, so a"b becomes "a""b". Null
    /// gives "".
    /// </summary>
    internal static string Csv(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
}
