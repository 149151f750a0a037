using Protocolo.App.Infraestructura;
using Protocolo.Core.Dominio;
using Xunit;

namespace Protocolo.App.Tests;

/// RevisionEstructura.Revisar as EstructuraProtocoloWindow and the audit use it: the differences
/// of a deed against its book and neighbours, and the corrections the window applies.
public class EstructuraTests
{
    private const int Renglones = 30;
    private static readonly LibroProtocolo Libro = new() { Numero = 2, TotalHojas = 100, FechaApertura = new DateTime(2025, 1, 6) };

    private static Escritura Escritura(int numero, DateTime fecha, int folio, Cara cara, int renglon, int folioFin, Cara caraFin, int renglonFin) => new()
    {
        LibroId = Libro.Id, Numero = numero, Fecha = fecha, Acto = "Compraventa", Otorgantes = "Ana Mora, cédula 1-1111-1111",
        FolioInicio = folio, CaraInicio = cara, RenglonInicio = renglon, FolioFin = folioFin, CaraFin = caraFin, RenglonFin = renglonFin,
        Estado = EstadoEscritura.Firmada,
    };

    private static readonly Escritura Primera = Escritura(1, new DateTime(2025, 2, 3, 9, 0, 0), 1, Cara.Frente, 1, 3, Cara.Vuelto, 30);

    [Fact]
    public void Una_escritura_que_no_sigue_a_la_anterior_se_corrige_con_la_revision()
    {
        // Starts on the last line of N.° 1 instead of the next one (folio 4 frente, renglón 1),
        // skips number 2 and is dated before N.° 1.
        var e = Escritura(3, new DateTime(2025, 2, 1, 8, 0, 0), 3, Cara.Vuelto, 30, 5, Cara.Frente, 10);
        var delTomo = new List<Escritura> { Primera, e };

        var diferencias = RevisionEstructura.Revisar(e, Libro, delTomo, Renglones);
        Assert.Equal(["Folios/Inicio", "Escrituras/Número", "Escrituras/Fecha y hora"],
            diferencias.Select(d => d.Seccion + "/" + d.Campo));
        foreach (var d in diferencias) d.Corregir!();

        Assert.Equal((4, Cara.Frente, 1), (e.FolioInicio, e.CaraInicio, e.RenglonInicio));
        Assert.Equal(2, e.Numero);
        Assert.Equal(Primera.Fecha, e.Fecha);
        Assert.Empty(RevisionEstructura.Revisar(e, Libro, delTomo, Renglones));

        // A second deed with a number already used moves past the last one.
        var repetida = Escritura(2, new DateTime(2025, 3, 1), 4, Cara.Frente, 1, 4, Cara.Frente, 20);
        var numero = Assert.Single(RevisionEstructura.Revisar(repetida, Libro, [.. delTomo, repetida], Renglones));
        numero.Corregir!();
        Assert.Equal(3, repetida.Numero);
    }

    /// Rules that only warn: overlap with the next deed, folios beyond the book, a closed book, a
    /// deed before the book's opening, a printed deed without folios, and an index sent while an
    /// earlier half-month is still pending.
    [Fact]
    public void Las_reglas_de_folios_fechas_e_indices_avisan_sin_corregir()
    {
        var segunda = Escritura(2, new DateTime(2025, 2, 20), 4, Cara.Frente, 1, 101, Cara.Frente, 5);
        var tercera = Escritura(3, new DateTime(2025, 2, 21), 100, Cara.Vuelto, 2, 102, Cara.Frente, 1);
        var delTomo = new List<Escritura> { Primera, segunda, tercera };
        Assert.Equal(["Folios/Final", "Folios/Final"],
            RevisionEstructura.Revisar(segunda, Libro, delTomo, Renglones).Select(d => d.Seccion + "/" + d.Campo));

        // Last deed of a closed book opened after its date, printed without folios, and its index
        // sent while N.° 1 (first half of February) is still unsent.
        var cerrado = new LibroProtocolo { Numero = 2, Estado = EstadoLibro.Cerrado, FechaApertura = new DateTime(2025, 3, 1) };
        var sinFolios = new Escritura { Numero = 2, Fecha = new DateTime(2025, 2, 20), Acto = "Poder", Otorgantes = "Luis Solís",
                                        Estado = EstadoEscritura.Impresa, IndiceRemitido = true, FechaRemisionIndice = new DateTime(2025, 3, 1) };
        var diferencias = RevisionEstructura.Revisar(sinFolios, cerrado, [Primera, sinFolios], Renglones);
        Assert.Equal(["Tomos/Estado del tomo", "Tomos/Fecha de apertura", "Folios/Inicio", "Índices/Remisión"],
            diferencias.Select(d => d.Seccion + "/" + d.Campo));
        Assert.All(diferencias, d => Assert.Null(d.Corregir));
    }
}
