/*
 * Tests ServicioDatos against a real SQLite file: seeding and schema upgrade on start, saving and
 * searching deeds, the next free position in a book, soft deletion, file backup and restore, and
 * the database summary. Each test instance gets its own service on a fresh path. IniciarAsync
 * starts the database and returns the seeded book; GuardarAsync saves a deed dated on the January
 * day equal to its number, so dates follow numbers in the assertions.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Protocolo.Core.Dominio;
using Protocolo.Core.Motor;
using Protocolo.Data;
using Xunit;

namespace Protocolo.Tests;

/// Each test gets its own SQLite file in a temporary folder (the service creates the subfolder).
public sealed class DatosTests : IDisposable
{
    private readonly string raiz = Directory.CreateTempSubdirectory("protocolo-db-").FullName;
    private readonly ServicioDatos datos;

    public DatosTests() => datos = new ServicioDatos(Path.Combine(raiz, "datos", "protocolo.db"));

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open; clearing the pools first lets the folder
        // be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(raiz, recursive: true);
    }

    private async Task<Guid> IniciarAsync()
    {
        await datos.InicializarAsync();
        // Single also asserts that a new database holds exactly one seeded book.
        return (await datos.LibrosAsync()).Single().Id;
    }

    private async Task<Escritura> GuardarAsync(Guid libro, int numero, string acto = "Poder", EstadoEscritura estado = EstadoEscritura.Borrador,
        (int Folio, Cara Cara, int Renglon)? fin = null, int? folioInicio = null)
    {
        var e = new Escritura
        {
            LibroId = libro, Numero = numero, Acto = acto, Estado = estado, Fecha = new DateTime(2025, 1, numero),
            FolioInicio = folioInicio ?? fin?.Folio, FolioFin = fin?.Folio, CaraFin = fin?.Cara, RenglonFin = fin?.Renglon,
        };
        await datos.GuardarAsync(e);
        return e;
    }

    [Fact]
    public async Task Inicializar_SiembraUnaVezPerfilesPlantillasYLibro1()
    {
        await datos.InicializarAsync();
        await datos.InicializarAsync();   // a second start seeds nothing again

        var perfiles = await datos.PerfilesAsync();
        Assert.Equal(2, perfiles.Count);
        Assert.True(perfiles.Single(p => p.Tipo == TipoHoja.Protocolo).Predeterminado);
        Assert.Single(perfiles, p => p.Tipo == TipoHoja.Testimonio);
        // Three matches the templates PlantillasPredeterminadas.Todas yields.
        Assert.Equal(3, (await datos.PlantillasAsync()).Count);
        Assert.Equal(1, (await datos.LibrosAsync()).Single().Numero);
    }

    [Fact]
    public async Task Inicializar_CompletaUnaBaseDeVersionAnterior()
    {
        await datos.InicializarAsync();
        await using (var db = datos.Contexto())
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE Escrituras DROP COLUMN Cuantia; " +
                "UPDATE PerfilesImpresion SET CompensarAreaImprimible = 0; PRAGMA user_version = 0;");

        await datos.InicializarAsync();

        await using var db2 = datos.Contexto();
        Assert.Equal(0, await db2.Escrituras.CountAsync(e => e.Cuantia != ""));   // the column is back
        // The upgrade also turns CompensarAreaImprimible back on for existing profiles.
        Assert.All(await db2.PerfilesImpresion.ToListAsync(), p => Assert.True(p.CompensarAreaImprimible));
    }

    [Fact]
    public async Task Escrituras_GuardarActualizarListarYBuscar()
    {
        var libro = await IniciarAsync();
        Assert.Equal(1, await datos.SiguienteNumeroAsync(libro));
        // Saved out of order, 2 before 1, so the list below checks that EscriturasAsync sorts by
        // number.
        await GuardarAsync(libro, 2, "Compraventa de finca");
        var primera = await GuardarAsync(libro, 1);
        primera.Otorgantes = "Ana Mora";
        await datos.GuardarAsync(primera);   // same id: updated, not added

        var lista = await datos.EscriturasAsync(libro);
        Assert.Equal(new[] { 1, 2 }, lista.Select(e => e.Numero));
        Assert.Equal("Ana Mora", lista[0].Otorgantes);
        // The search ignores surrounding spaces and case: " COMPRAVENTA " finds "Compraventa de
        // finca".
        Assert.Equal(2, (await datos.EscriturasAsync(libro, " COMPRAVENTA ")).Single().Numero);
        // One past the highest number: 2 + 1 = 3.
        Assert.Equal(3, await datos.SiguienteNumeroAsync(libro));
    }

    [Fact]
    public async Task SiguientePosicion_DespuesDeLaUltimaConCambioDeCara()
    {
        var libro = await IniciarAsync();
        Assert.Equal(new PosicionProtocolo(1, Cara.Frente, 1), await datos.SiguientePosicionAsync(libro, 30));

        await GuardarAsync(libro, 1, fin: (1, Cara.Frente, 30));
        var ultima = await GuardarAsync(libro, 2, fin: (1, Cara.Vuelto, 30));
        await GuardarAsync(libro, 3);   // not yet placed: ignored

        Assert.Equal(new PosicionProtocolo(2, Cara.Frente, 1), await datos.SiguientePosicionAsync(libro, 30));
        Assert.Equal(new PosicionProtocolo(1, Cara.Vuelto, 1), await datos.SiguientePosicionAsync(libro, 30, excluir: ultima.Id));
    }

    [Fact]
    public async Task Eliminar_EsBorradoLogico()
    {
        var libro = await IniciarAsync();
        var e1 = await GuardarAsync(libro, 1);
        await GuardarAsync(libro, 2);

        await datos.EliminarEscrituraAsync(e1.Id);
        Assert.Equal(2, (await datos.EscriturasAsync(libro)).Single().Numero);

        await datos.EliminarLibroAsync(libro);   // the book's deeds go with it, also kept as rows
        Assert.Empty(await datos.LibrosAsync());
        await using var db = datos.Contexto();
        // Both deeds remain as rows marked Eliminado; IgnoreQueryFilters shows them while the
        // normal queries above hide them.
        Assert.Equal(2, await db.Escrituras.IgnoreQueryFilters().CountAsync(e => e.Eliminado));
        Assert.True(await db.Libros.IgnoreQueryFilters().AnyAsync(l => l.Id == libro && l.Eliminado));

        // A notary removed while its books are tracked keeps its link to them, so restoring it brings them back.
        var notario = new Notario { Nombre = "Ana" };
        await datos.GuardarAsync(notario);
        await datos.GuardarAsync(new LibroProtocolo { Numero = 2, NotarioId = notario.Id });
        // Loads the books into this context so they are tracked when the notary is removed, the
        // case the comment above describes.
        await db.Libros.LoadAsync();
        db.Notarios.Remove(await db.Notarios.SingleAsync());
        await db.SaveChangesAsync();
        Assert.Equal(notario.Id, (await datos.LibrosAsync()).Single().NotarioId);
    }

    [Fact]
    public async Task RespaldarYRestaurar_DevuelveLaBaseAlMomentoDelRespaldo()
    {
        var libro = await IniciarAsync();
        await GuardarAsync(libro, 1);
        var respaldo = Path.Combine(raiz, "respaldos", "copia.db");
        Directory.CreateDirectory(Path.GetDirectoryName(respaldo)!);
        // A stale file at the target checks that RespaldarBase overwrites it.
        File.WriteAllText(respaldo, "un respaldo viejo que se sobrescribe");

        datos.RespaldarBase(respaldo);
        await GuardarAsync(libro, 2);
        // Restoring brings back the state with only deed 1; deed 2, saved after the backup, is
        // gone.
        datos.RestaurarBase(respaldo);

        Assert.Equal(1, (await datos.EscriturasAsync(libro)).Single().Numero);
        // Integridad reads "ok" after the restore, the same text the summary test expects from an
        // untouched database.
        Assert.Equal("ok", (await datos.EstadoBaseAsync()).Integridad);
    }

    [Fact]
    public async Task EstadoBase_CuentaFoliosDeEscriturasImpresasOFirmadas()
    {
        var libro = await IniciarAsync();
        var otro = new LibroProtocolo { Numero = 2 };
        await datos.GuardarAsync(otro);
        await GuardarAsync(libro, 3, estado: EstadoEscritura.Impresa, folioInicio: 3, fin: (5, Cara.Frente, 1));
        await GuardarAsync(libro, 4, estado: EstadoEscritura.Firmada, folioInicio: 5, fin: (6, Cara.Frente, 1));
        await GuardarAsync(libro, 5, estado: EstadoEscritura.Procesada, folioInicio: 7, fin: (8, Cara.Frente, 1));
        await GuardarAsync(libro, 6, estado: EstadoEscritura.Impresa);   // no folios: not counted
        // Another book's signed deed on folio 3 is also counted: sheets are added per book, not as
        // distinct folio numbers across books.
        await GuardarAsync(otro.Id, 2, estado: EstadoEscritura.Firmada, folioInicio: 3, fin: (3, Cara.Frente, 1));

        var estado = await datos.EstadoBaseAsync();

        Assert.Equal(5, estado.HojasSegunEscrituras);   // folios 3–6 of book 1 and folio 3 of book 2
        Assert.Equal(3, estado.EscriturasImpresas);
        // The earliest counted deed is book 2's number 2, which the helper dates 2 January.
        Assert.Equal(new DateTime(2025, 1, 2), estado.PrimeraImpresa);
        // Five deeds over both books, whatever their state, and the two seeded profiles.
        Assert.Equal((2, 5, 2), (estado.Libros, estado.Escrituras, estado.Perfiles));
        Assert.Equal("ok", estado.Integridad);
        Assert.True(estado.TamanoBytes > 0);
    }
}
