using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Protocolo.Impresion;

/// <summary>
/// Presenta cada página como un <see cref="Visual"/> independiente. Es la base de:
/// vista previa con scroll, envío a PrintDialog y auditoría visual superpuesta.
/// </summary>
public sealed class PaginadorVisual(IReadOnlyList<Visual> paginas, Size tamano) : DocumentPaginator
{
    /// <summary>
    /// pageNumber is 0-based. The full page serves as both bleed box and content box.
    /// </summary>
    public override DocumentPage GetPage(int pageNumber)
    {
        var area = new Rect(tamano);
        return new DocumentPage(paginas[pageNumber], tamano, area, area);
    }

    /// <summary>
    /// Every visual already exists, so the count is final from the start.
    /// </summary>
    public override bool IsPageCountValid => true;
    public override int PageCount => paginas.Count;
    public override Size PageSize { get => tamano; set => tamano = value; }
    public override IDocumentPaginatorSource? Source => null;
}
