/*
 * Builds a small Word document in a fresh data folder with the Open XML SDK and checks that
 * Documentos.Leer flattens it into the text a reader sees. The document mixes a tracked deletion,
 * a PAGE field with its shown result, a line break, a tab and a one-cell table, so the one
 * expected string covers how each of these is read.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Protocolo.App.Infraestructura;
using Xunit;

namespace Protocolo.App.Tests;

/// Opening a Word file as MainWindow's Abrir does: Documentos.Leer keeps the text a reader sees.
public class DocumentosTests
{
    [Fact]
    public void Un_docx_se_lee_como_se_ve()
    {
        var ruta = Path.Combine(Entorno.Nuevo(), "escritura.docx");
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        using (var doc = WordprocessingDocument.Create(ruta, WordprocessingDocumentType.Document))
        {
            // Space = Preserve keeps the spaces at the ends of each piece, which the expected text
            // needs where runs meet, as in "vende por veinte".
            static Run R(string t) => new(new Text(t) { Space = SpaceProcessingModeValues.Preserve });
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(R("vende por "),
                    new DeletedRun(new Run(new DeletedText("diez"))) { Author = "N", Id = "1" },
                    R("veinte millones, folio "),
                    new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                    new Run(new FieldCode(" PAGE ")),
                    new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
                    R("3"),
                    new Run(new FieldChar { FieldCharType = FieldCharValues.End })),
                new Paragraph(new Run(new Text("Linea A"), new Break(), new Text("Linea B"), new TabChar(), new Text("tras tab"))),
                new Table(new TableRow(new TableCell(new Paragraph(R("Celda"))))),
                new Paragraph(R("Fin"))));
        }

        // Paragraphs, the break and the table cell each come back as Environment.NewLine; the
        // deleted "diez" and the field code " PAGE " are dropped and only the field's result "3"
        // stays.
        var n = Environment.NewLine;
        Assert.Equal($"vende por veinte millones, folio 3{n}Linea A{n}Linea B\ttras tab{n}Celda{n}Fin",
            Documentos.Leer(ruta));
    }
}
