using System.Diagnostics;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Protocolo.App.Infraestructura;

/// <summary>
/// Importa y exporta el texto de una escritura (.docx o .txt: un párrafo por línea) y
/// prepara un correo con él.
/// </summary>
public static class Documentos
{
    public static string Leer(string ruta)
    {
        if (!EsWord(ruta)) return File.ReadAllText(ruta);
        using var doc = WordprocessingDocument.Open(ruta, false);
        var cuerpo = doc.MainDocumentPart?.Document?.Body;
        // Only the visible text: no deleted tracked changes or field codes; tables included.
        return cuerpo == null ? "" : string.Join(Environment.NewLine, cuerpo.Descendants<Paragraph>().Select(p =>
            string.Concat(p.Descendants().Select(x => x switch
            {
                Text t => t.Text,
                TabChar => "\t",
                Break => Environment.NewLine,
                _ => ""
            }))));
    }

    /// <summary>.docx como documento de Word; cualquier otra extensión como texto.</summary>
    public static void Guardar(string ruta, string texto)
    {
        if (!EsWord(ruta)) { File.WriteAllText(ruta, texto); return; }
        using var doc = WordprocessingDocument.Create(ruta, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var cuerpo = new Body();
        foreach (var linea in texto.Replace("\r\n", "\n").Split('\n'))
            cuerpo.AppendChild(new Paragraph(new Run(new Text(linea) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
        doc.AddMainDocumentPart().Document = new Document(cuerpo);
    }

    /// <summary>Abre un mensaje nuevo en el programa de correo predeterminado.</summary>
    public static void AbrirCorreo(string asunto, string cuerpo) =>
        Process.Start(new ProcessStartInfo(
            $"mailto:?subject={Uri.EscapeDataString(asunto)}&body={Uri.EscapeDataString(cuerpo)}") { UseShellExecute = true });

    private static bool EsWord(string ruta) =>
        string.Equals(Path.GetExtension(ruta), ".docx", StringComparison.OrdinalIgnoreCase);
}
