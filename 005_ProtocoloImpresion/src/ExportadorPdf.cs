/*
 * Turns protocol pages into a PDF. Exportar selects the pages, draws each with
 * RenderizadorProtocolo using print options, rasterizes it at 300 dpi to one gray byte per pixel
 * and passes it to EscritorPdf. The writer compresses each page as it arrives and keeps it in
 * memory. Only Guardar assembles the objects, xref and trailer and writes the file, so all pages
 * must be added before it is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Protocolo.Core.Dominio;
using Protocolo.Core.Motor;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Protocolo.Impresion;

/// <summary>
/// Exporta un lote a PDF sin dependencias externas. Cada página se
/// rasteriza con el MISMO renderizador que la vista previa, se convierte a
/// escala de grises y se inserta como imagen cruda comprimida con FlateDecode.
/// </summary>
public sealed class ExportadorPdf
{
    private readonly RenderizadorProtocolo _render = new();

    /// <summary>Resolución de exportación.</summary>
    public const int PuntosPorPulgada = 300;

    /// <param name="seleccion">Índices 1-based de páginas a exportar; <c>null</c> = todas.</param>
    public int Exportar(IReadOnlyList<PaginaProtocolo> paginas, PerfilImpresion perfil,
        FuenteSpec fuente, string ruta, string titulo, IReadOnlyCollection<int>? seleccion = null)
    {
        var hoja = GeometriaHoja.DesdePerfil(perfil);
        // The selection is matched against each page's 1-based position, so repeated or
        // out-of-range numbers add nothing and the original page order is kept.
        var salida = seleccion is null
            ? paginas
            : paginas.Where((p, i) => seleccion.Contains(i + 1)).ToList();
        // This is checked before any rendering, so no file is created when nothing matches.
        if (salida.Count == 0)
            throw new InvalidOperationException("No hay páginas para exportar.");

        // Se imprime sin guías: una hoja preimpresa no lleva líneas de impresora.
        var op = new OpcionesRender
        {
            MostrarGuias = false,
            FondoBlanco = true,
            AplicarCalibracion = false,
            Relleno = perfil.Relleno
        };
        // Page size is given in points at 72 per inch and in pixels at 300 dpi: a 216 mm sheet
        // gives about 612.28 pt and 2551 px (2551.18 rounded).
        double anchoPt = hoja.PapelAnchoMm * 72.0 / 25.4;
        double altoPt = hoja.PapelAltoMm * 72.0 / 25.4;
        int anchoPx = (int)Math.Round(hoja.PapelAnchoMm / 25.4 * PuntosPorPulgada);
        int altoPx = (int)Math.Round(hoja.PapelAltoMm / 25.4 * PuntosPorPulgada);

        var doc = new EscritorPdf(titulo);
        foreach (var pagina in salida)
        {
            var visual = _render.Dibujar(pagina, hoja, fuente, op);
            var gris = Rasterizar(visual, anchoPx, altoPx);
            doc.AgregarPaginaImagenGris(gris, anchoPx, altoPx, anchoPt, altoPt);
        }
        doc.Guardar(ruta);
        // Returns how many pages were written, which can be fewer than the input when a selection
        // is given.
        return salida.Count;
    }

    /// <summary>
    /// At 300 dpi WPF scales the visual's device-independent units by 300/96. The gray copy has one
    /// byte per pixel, so the stride equals the width and rows run top to bottom.
    /// </summary>
    private static byte[] Rasterizar(System.Windows.Media.Visual visual, int anchoPx, int altoPx)
    {
        var bmp = new RenderTargetBitmap(anchoPx, altoPx, PuntosPorPulgada, PuntosPorPulgada, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var gris = new FormatConvertedBitmap(bmp, PixelFormats.Gray8, null, 0);
        var buffer = new byte[anchoPx * altoPx];
        gris.CopyPixels(buffer, anchoPx, 0);
        return buffer;
    }

    /// <summary>Generador mínimo de PDF 1.4 (una imagen por página).</summary>
    private sealed class EscritorPdf
    {
        private readonly List<(byte[] Datos, int AnchoPx, int AltoPx, double AnchoPt, double AltoPt)> _paginas = [];
        private readonly string _titulo;

        public EscritorPdf(string titulo) => _titulo = titulo;

        public void AgregarPaginaImagenGris(byte[] gris, int anchoPx, int altoPx, double anchoPt, double altoPt)
        {
            using var ms = new MemoryStream();
            // ZLibStream adds the zlib header and checksum that FlateDecode expects. It must be
            // closed before ToArray to flush the last block, and leaveOpen keeps the MemoryStream
            // usable.
            using (var zlib = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
                zlib.Write(gris, 0, gris.Length);
            _paginas.Add((ms.ToArray(), anchoPx, altoPx, anchoPt, altoPt));
        }

        public void Guardar(string ruta)
        {
            var ascii = Encoding.ASCII;
            using var archivo = new MemoryStream();
            var offsets = new List<long>();

            void Texto(string s)
            {
                var bytes = ascii.GetBytes(s);
                archivo.Write(bytes, 0, bytes.Length);
            }
            // Each object is numbered by the order in which it is opened, and its offset is
            // recorded, so calls must follow the id scheme: 1 catalog, 2 page tree, 3 info, then
            // 4+3i page, 5+3i content and 6+3i image for page i.
            void Abrir()
            {
                offsets.Add(archivo.Position);
                Texto($"{offsets.Count} 0 obj\n");
            }

            Texto("%PDF-1.4\n");
            archivo.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]); // binario: indica 8 bits por byte
            int n = _paginas.Count;
            // Two pages give Kids "4 0 R 7 0 R".
            string idsPaginas = string.Join(" ", Enumerable.Range(0, n).Select(i => $"{4 + (i * 3)} 0 R"));

            Abrir(); Texto("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            Abrir(); Texto($"<< /Type /Pages /Kids [{idsPaginas}] /Count {n} >>\nendobj\n");
            Abrir(); Texto($"<< /Title {CadenaPdf(_titulo)} /Producer (Nuevo Protocolo) /Creator (Nuevo Protocolo - Impresion PDF) " +
                           $"/CreationDate (D:{DateTime.Now:yyyyMMddHHmmss}) >>\nendobj\n");

            for (int i = 0; i < n; i++)
            {
                var (datos, anchoPx, altoPx, anchoPt, altoPt) = _paginas[i];
                int idPagina = 4 + (i * 3), idContenido = idPagina + 1, idImagen = idPagina + 2;
                // Scales the image's unit square to the whole page so the raster fills the
                // MediaBox.
                string contenido = $"q {N(anchoPt)} 0 0 {N(altoPt)} 0 0 cm /Im0 Do Q\n";

                Abrir();
                Texto($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(anchoPt)} {N(altoPt)}] " +
                      $"/Resources << /XObject << /Im0 {idImagen} 0 R >> >> /Contents {idContenido} 0 R >>\nendobj\n");
                Abrir();
                Texto($"<< /Length {contenido.Length} >>\nstream\n{contenido}endstream\nendobj\n");
                Abrir();
                Texto($"<< /Type /XObject /Subtype /Image /Width {anchoPx} /Height {altoPx} /ColorSpace /DeviceGray " +
                      $"/BitsPerComponent 8 /Interpolate true /Filter /FlateDecode /Length {datos.Length} >>\nstream\n");
                archivo.Write(datos, 0, datos.Length);
                Texto("\nendstream\nendobj\n");
            }

            long pos = archivo.Position;
            // Entries are 20 bytes each and object 0 is the free list head, so Size is the object
            // count plus one: two pages make 9 objects and Size 10.
            var xref = new StringBuilder($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
            foreach (long o in offsets) xref.Append($"{o:D10} 00000 n \n");
            xref.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info 3 0 R >>\n" +
                        $"startxref\n{pos}\n%%EOF\n");
            Texto(xref.ToString());

            var carpeta = Path.GetDirectoryName(Path.GetFullPath(ruta));
            if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
            File.WriteAllBytes(ruta, archivo.ToArray());
        }

        /// <summary>Cadena PDF UTF-16BE con BOM hexadecimal (soporta tildes).</summary>
        private static string CadenaPdf(string s)
        {
            // Each UTF-16 unit becomes four hex digits after the FEFF mark, so "Año" gives
            // <FEFF004100F1006F>; a null title becomes an empty string.
            var hex = new StringBuilder("<FEFF");
            foreach (char c in s ?? "") hex.Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            return hex.Append('>').ToString();
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, and three decimals turn
        /// 612.28346 into 612.283.
        /// </summary>
        private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
