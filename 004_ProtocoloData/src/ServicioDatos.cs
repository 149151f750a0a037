/*
 * Wraps a local SQLite database reached through EF Core. The constructor fixes the connection
 * options, and each data operation opens its own short-lived context from Contexto, does its query
 * or save, and disposes it, so tracked entities do not carry over between calls. InicializarAsync
 * prepares a database before the other operations use it: it creates or migrates the schema, adds
 * missing columns through ActualizarEsquemaAsync, and seeds print profiles, templates and a first
 * book. The save methods detach navigation properties and hand off to UpsertAsync, which chooses
 * insert or update by checking whether the Id already exists. Backup and restore work on the raw
 * database file alongside EF, and EstadoBaseAsync reports counts, printed sheets and SQLite's
 * integrity check.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Protocolo.Core.Dominio;
using Protocolo.Core.Motor;
using Protocolo.Core.Plantillas;
using Protocolo.Core.Utilidades;

namespace Protocolo.Data;

/// <summary>Acceso centralizado a datos (SQLite local con EF Core).</summary>
public sealed class ServicioDatos
{
    /// <summary>
    /// Built once in the constructor and shared by every context that Contexto creates, so they all
    /// point at the same file.
    /// </summary>
    private readonly DbContextOptions<ProtocoloDbContext> _opciones;

    public ServicioDatos(string rutaBaseDatos)
    {
        RutaBaseDatos = rutaBaseDatos;
        // The path must include a folder part, because its directory name is passed straight to
        // CreateDirectory; creating the folder first lets SQLite create the file on first open.
        Directory.CreateDirectory(Path.GetDirectoryName(rutaBaseDatos)!);
        _opciones = new DbContextOptionsBuilder<ProtocoloDbContext>()
            .UseSqlite($"Data Source={rutaBaseDatos}")
            .Options;
    }

    /// <summary>
    /// The path exactly as passed in; backup, restore and the status report read the path back from
    /// the EF connection instead.
    /// </summary>
    public string RutaBaseDatos { get; }

    /// <summary>Base de datos en el directorio local del usuario.</summary>
    public static string RutaPredeterminada()
        => Path.Combine(RutasApp.CarpetaDatos, "protocolo.db");

    /// <summary>
    /// Each call returns a new context that the caller must dispose; contexts share options but not
    /// a change tracker.
    /// </summary>
    public ProtocoloDbContext Contexto() => new(_opciones);

    /// <summary>Aplica migraciones (o crea el esquema) y siembra datos iniciales.</summary>
    public async Task InicializarAsync()
    {
        await using var db = Contexto();

        // Si hay migraciones, se aplican. Si no, se crea el esquema directamente.
        if (db.Database.GetMigrations().Any())
            await db.Database.MigrateAsync();
        else
            await db.Database.EnsureCreatedAsync();

        // Complementos aditivos sobre bases ya creadas (sin migraciones formales).
        await ActualizarEsquemaAsync(db);

        // Siempre debe existir un perfil de protocolo y otro de testimonio; si falta
        // alguno, se siembra uno nuevo.
        if (!await db.PerfilesImpresion.AnyAsync(p => p.Tipo == TipoHoja.Protocolo))
        {
            // Marked Predeterminado so that PerfilesAsync lists it first; its Tipo is left to
            // PerfilImpresion's own default.
            db.PerfilesImpresion.Add(new PerfilImpresion
            {
                Nombre = "Protocolo CR (oficio 30 renglones)", Predeterminado = true
            });
        }
        if (!await db.PerfilesImpresion.AnyAsync(p => p.Tipo == TipoHoja.Testimonio))
        {
            // This query runs against the database, and nothing added above is saved until the end
            // of the method. On a brand-new file, the protocol profile added just before is not
            // seen here, so the printer falls back to "".
            var impresora = await db.PerfilesImpresion.Where(p => p.Predeterminado).Select(p => p.Impresora).FirstOrDefaultAsync() ?? "";
            db.PerfilesImpresion.Add(PerfilImpresion.NuevoTestimonio(impresora));
        }

        // Seeds templates only when the table is empty. Deleting some templates keeps them
        // deleted, but deleting all of them brings every default back on the next start.
        if (!await db.Plantillas.AnyAsync())
            db.Plantillas.AddRange(PlantillasPredeterminadas.Todas());

        // Seeds a book only when no book exists.
        if (!await db.Libros.AnyAsync())
        {
            // Un primer libro listo para empezar.
            db.Libros.Add(new LibroProtocolo { Numero = 1, FechaApertura = DateTime.Today });
        }

        // A single save commits all the seeds together.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Añade columnas nuevas a tablas ya existentes (bases creadas con una versión anterior de
    /// la aplicación) e introduce los cambios de comportamiento por defecto que no son
    /// aditivos. Es aditiva y no destructiva; un `PRAGMA user_version` evita repetir esos
    /// cambios en cada inicio.
    /// </summary>
    private static async Task ActualizarEsquemaAsync(ProtocoloDbContext db)
    {
        var conexion = db.Database.GetDbConnection();
        await conexion.OpenAsync();
        try
        {
            // (tabla, columna, definición SQL) — añadir = columna + definición.
            var columnas = new[]
            {
                ("PerfilesImpresion", "ModoPrevencion", "INTEGER NOT NULL DEFAULT 1"),
                ("PerfilesImpresion", "HojaBocaAbajo", "INTEGER NOT NULL DEFAULT 1"),
                ("PerfilesImpresion", "EncabezadoEntraPrimero", "INTEGER NOT NULL DEFAULT 1"),
                ("Escrituras", "Etiquetas", "TEXT NOT NULL DEFAULT ''"),
                ("PerfilesImpresion", "Tipo", "INTEGER NOT NULL DEFAULT 0"),
                ("Escrituras", "Cuantia", "TEXT NOT NULL DEFAULT ''"),
                ("Escrituras", "TestimoniosExpedidos", "INTEGER NOT NULL DEFAULT 0"),
                ("Escrituras", "FechaUltimoTestimonio", "TEXT NULL"),
                ("Escrituras", "IndiceRemitido", "INTEGER NOT NULL DEFAULT 0"),
                ("Escrituras", "FechaRemisionIndice", "TEXT NULL"),
                ("Escrituras", "Salvados", "TEXT NOT NULL DEFAULT ''"),
                ("Escrituras", "ArchivosReferencia", "TEXT NOT NULL DEFAULT ''"),
            };

            foreach (var (tabla, columna, definicion) in columnas)
            {
                await using var existe = conexion.CreateCommand();
                // table_info returns one row per column, with the column name at ordinal 1.
                existe.CommandText = $"PRAGMA table_info(\"{tabla}\");";
                var presente = false;
                await using (var reader = await existe.ExecuteReaderAsync())
                    while (await reader.ReadAsync())
                        if (string.Equals(reader.GetString(1), columna, StringComparison.OrdinalIgnoreCase))
                            presente = true;

                // SQLite column names are case-insensitive, which is why the comparison above
                // ignores case.
                if (!presente)
                {
                    await using var agregar = conexion.CreateCommand();
                    // Table and column names come only from the fixed array above and are quoted
                    // as identifiers.
                    agregar.CommandText = $"ALTER TABLE \"{tabla}\" ADD COLUMN \"{columna}\" {definicion};";
                    await agregar.ExecuteNonQueryAsync();
                }
            }

            await using var consulta = conexion.CreateCommand();
            consulta.CommandText = "PRAGMA user_version;";
            // user_version is an integer that SQLite keeps in the file header; it reads 0 on any
            // file that has never set it.
            var version = Convert.ToInt64(await consulta.ExecuteScalarAsync());

            // On a file at version 0, the update runs once and sets version 1 in the same command,
            // so later starts skip it. On a brand-new file, it touches no rows because seeding
            // happens after this method returns.
            if (version < 1)
            {
                // Los perfiles existentes pasan a compensar el área imprimible por defecto, que
                // era el comportamiento fijo anterior.
                await using var cmd = conexion.CreateCommand();
                cmd.CommandText = "UPDATE \"PerfilesImpresion\" SET \"CompensarAreaImprimible\" = 1; "
                                  + "PRAGMA user_version = 1;";
                await cmd.ExecuteNonQueryAsync();
            }
        }
        finally
        {
            await conexion.CloseAsync();
        }
    }

    // ---------------------------------------------------------------- respaldo

    /// <summary>
    /// Copia la base de datos al archivo indicado usando la API de respaldo en línea de
    /// SQLite: devuelve una fotografía coherente y completa, incluso con WAL. El destino
    /// se sobreescribe.
    /// </summary>
    public void RespaldarBase(string destino)
    {
        // Reading the path from the EF connection makes the backup copy the same file that
        // contexts use.
        string rutaOrigen;
        using (var db = Contexto())
            rutaOrigen = db.Database.GetDbConnection().DataSource;
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        if (File.Exists(destino))
            File.Delete(destino);

        using var origen = new SqliteConnection($"Data Source={rutaOrigen}");
        // Pooling is off so that, once disposed, no pooled connection keeps the backup file open.
        using var copia = new SqliteConnection($"Data Source={destino};Pooling=False");
        origen.Open();
        origen.BackupDatabase(copia);
    }

    /// <summary>
    /// Sustituye la base activa por el respaldo indicado: se eliminan los archivos WAL y SHM
    /// de la base actual y se copia `archivoRespaldo` en su lugar. La aplicación debe
    /// reiniciarse después.
    /// </summary>
    public void RestaurarBase(string archivoRespaldo)
    {
        string rutaActual;
        using (var db = Contexto())
            rutaActual = db.Database.GetDbConnection().DataSource;
        // Clears pooled idle connections so they don't hold the main, -wal and -shm files while
        // those are deleted and overwritten.
        SqliteConnection.ClearAllPools();
        foreach (var sufijo in new[] { "-wal", "-shm" })
        {
            // Deleting the old WAL keeps its frames from being replayed onto the restored file on
            // the next open; committed changes that exist only in the WAL are discarded with it.
            var complementario = rutaActual + sufijo;
            if (File.Exists(complementario))
                File.Delete(complementario);
        }

        File.Copy(archivoRespaldo, rutaActual, overwrite: true);
    }

    // ------------------------------------------------------------------ integridad

    public sealed record EstadoBase(
        int Libros,
        int Escrituras,
        int Perfiles,
        int Notarios,
        string Integridad,
        long TamanoBytes,
        string Ruta,
        int HojasSegunEscrituras = 0,
        int EscriturasImpresas = 0,
        DateTime? PrimeraImpresa = null);

    /// <summary>
    /// Diagnóstico ligero de la base de datos: conteos y chequeo interno de SQLite
    /// (`PRAGMA integrity_check`). Es de solo lectura y no modifica nada.
    /// </summary>
    public async Task<EstadoBase> EstadoBaseAsync()
    {
        // Four separate count queries; they are not read as one snapshot.
        await using var db = Contexto();
        var libros = await db.Libros.CountAsync();
        var escrituras = await db.Escrituras.CountAsync();
        var perfiles = await db.PerfilesImpresion.CountAsync();
        var notarios = await db.Notarios.CountAsync();

        // Folios distintos (por libro) que ocupan las escrituras ya impresas, y la fecha
        // de la primera de ellas.
        var impresas = await db.Escrituras.AsNoTracking()
            .Where(e => (e.Estado == EstadoEscritura.Impresa || e.Estado == EstadoEscritura.Firmada)
                        && e.FolioInicio != null && e.FolioFin != null)
            .Select(e => new { e.LibroId, Inicio = e.FolioInicio!.Value, Fin = e.FolioFin!.Value, e.Fecha })
            .ToListAsync();
        // Expands each folio range into (book, folio) pairs and counts the distinct ones. Example:
        // escrituras spanning folios 3–5 and 5–6 of one book give 3,4,5,6, which is 4 sheets,
        // while equal folio numbers in different books count separately. Math.Max keeps at least
        // the start folio, so 7–5 counts as one sheet.
        var hojas = impresas.SelectMany(e => Enumerable.Range(e.Inicio, Math.Max(1, e.Fin - e.Inicio + 1)).Select(f => (e.LibroId, f))).Distinct().Count();
        // Min on an empty list would throw, so an empty list yields null instead.
        var primera = impresas.Count != 0 ? impresas.Min(e => e.Fecha) : (DateTime?)null;

        string integridad;
        var conexion = db.Database.GetDbConnection();
        await conexion.OpenAsync();
        try
        {
            await using var comando = conexion.CreateCommand();
            comando.CommandText = "PRAGMA integrity_check;";
            // integrity_check returns the single row "ok" when it finds nothing; otherwise
            // ExecuteScalar keeps only the first reported problem.
            integridad = Convert.ToString(await comando.ExecuteScalarAsync()) ?? "?";
        }
        finally
        {
            await conexion.CloseAsync();
        }

        var ruta = conexion.DataSource ?? "";
        // Size of the main file only; pages still in the WAL are not included, and a path that is
        // not a file on disk gives 0.
        var tamano = File.Exists(ruta) ? new FileInfo(ruta).Length : 0;
        return new EstadoBase(libros, escrituras, perfiles, notarios, integridad, tamano, ruta,
                              hojas, impresas.Count, primera);
    }

    // ---------------------------------------------------------------- libros

    /// <summary>Libros ordenados del más reciente (por número) al primero.</summary>
    public async Task<List<LibroProtocolo>> LibrosAsync()
    {
        await using var db = Contexto();
        // Loads the notary so callers can show it; no-tracking results suit the dispose-per-call
        // pattern.
        return await db.Libros.AsNoTracking().Include(l => l.Notario)
            .OrderByDescending(l => l.Numero).ToListAsync();
    }

    public async Task GuardarAsync(LibroProtocolo libro)
    {
        await using var db = Contexto();
        // Update and Add walk the whole object graph, so clearing navigations stops related
        // notaries or escrituras from being inserted or overwritten too; the caller's object is
        // left with these cleared.
        libro.Notario = null;              // no rastrear navegaciones
        libro.Escrituras = [];
        await UpsertAsync(db, libro);
    }

    public async Task EliminarLibroAsync(Guid id)
    {
        await using var db = Contexto();
        // Loads the book's escrituras so the removal applies to them under whatever delete
        // behaviour the model configures.
        var libro = await db.Libros.Include(l => l.Escrituras).FirstOrDefaultAsync(l => l.Id == id);
        if (libro is not null)
        {
            db.Libros.Remove(libro);
            await db.SaveChangesAsync();
        }
    }

    // ---------------------------------------------------------------- escrituras

    public async Task<List<Escritura>> EscriturasAsync(Guid libroId, string? buscar = null)
    {
        await using var db = Contexto();
        IQueryable<Escritura> q = db.Escrituras.AsNoTracking().Where(e => e.LibroId == libroId);
        // A blank or null search returns every escritura of the book.
        if (!string.IsNullOrWhiteSpace(buscar))
        {
            var b = buscar.Trim();
            // The text becomes part of a LIKE pattern, so % or _ typed by the user act as
            // wildcards; SQLite's LIKE ignores case only for ASCII letters.
            q = q.Where(e => EF.Functions.Like(e.Acto, $"%{b}%") ||
                             EF.Functions.Like(e.Otorgantes, $"%{b}%") ||
                             EF.Functions.Like(e.Texto, $"%{b}%"));
        }
        return await q.OrderBy(e => e.Numero).ToListAsync();
    }

    public async Task<int> SiguienteNumeroAsync(Guid libroId)
    {
        await using var db = Contexto();
        // Casting to int? makes MaxAsync return null on a book with no escrituras instead of
        // throwing, which gives 1. With a max of 12 it gives 13, and numbers freed by deletions
        // are not reused.
        var max = await db.Escrituras.Where(e => e.LibroId == libroId).MaxAsync(e => (int?)e.Numero);
        return (max ?? 0) + 1;
    }

    /// <summary>
    /// Posición donde quedaría una nueva escritura: el renglón siguiente al final de la
    /// última escritura posicionada del libro (opcionalmente excluyendo una).
    /// </summary>
    public async Task<PosicionProtocolo> SiguientePosicionAsync(Guid libroId, int renglonesPorCara, Guid? excluir = null)
    {
        await using var db = Contexto();
        // Takes the escritura that ends furthest into the book: the highest folio, then face, then
        // line. A null excluir excludes nothing.
        var ultima = await db.Escrituras.AsNoTracking()
            .Where(e => e.LibroId == libroId && e.FolioFin != null && e.Id != excluir)
            .OrderByDescending(e => e.FolioFin).ThenByDescending(e => e.CaraFin)
                .ThenByDescending(e => e.RenglonFin)
            .FirstOrDefaultAsync();
        if (ultima?.FolioFin is null || ultima.CaraFin is null || ultima.RenglonFin is null)
            return new PosicionProtocolo(1, Cara.Frente, 1);
        var folio = ultima.FolioFin!.Value;
        var cara = ultima.CaraFin!.Value;
        var renglon = ultima.RenglonFin!.Value + 1;
        if (renglon > renglonesPorCara)
        {
            renglon = 1;
            if (cara == Cara.Frente) cara = Cara.Vuelto;
            else { cara = Cara.Frente; folio++; }
        }
        return new PosicionProtocolo(folio, cara, renglon);
    }

    public async Task GuardarAsync(Escritura escritura)
    {
        await using var db = Contexto();
        // Clears the book reference so Update or Add does not attach or overwrite the book; the !
        // only silences the nullability check.
        escritura.Libro = null!;           // no rastrear navegaciones
        await UpsertAsync(db, escritura);
    }

    /// <summary>
    /// Conjunto de etiquetas usadas en las escrituras, sin duplicados (sin distinguir
    /// mayúsculas), ordenado alfabéticamente. Alimenta el autocompletado.
    /// </summary>
    public async Task<List<string>> EtiquetasAsync()
    {
        await using var db = Contexto();
        // Empty tag strings are filtered in SQL; the splitting is done in memory by
        // EtiquetasUtil.Separar.
        var crudas = await db.Escrituras.AsNoTracking()
            .Where(e => e.Etiquetas != "")
            .Select(e => e.Etiquetas)
            .ToListAsync();

        // Distinct keeps the first spelling seen of each tag, e.g. "Venta" over a later "venta".
        var conjunto = crudas
            .SelectMany(EtiquetasUtil.Separar)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        return conjunto.OrderBy(e => e, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ---------------------------------------------------------------- etiquetas

    /// <summary>Sustituye las etiquetas de una escritura (cadena normalizada).</summary>
    public async Task FijarEtiquetasAsync(Guid id, string etiquetas)
    {
        await using var db = Contexto();
        // FindAsync returns a tracked entity, so the save writes just the changed tag column; an
        // unknown id does nothing.
        var escritura = await db.Escrituras.FindAsync(id);
        if (escritura is not null)
        {
            escritura.Etiquetas = etiquetas;
            await db.SaveChangesAsync();
        }
    }

    public async Task EliminarEscrituraAsync(Guid id)
    {
        await using var db = Contexto();
        // An unknown id does nothing and does not throw.
        var e = await db.Escrituras.FindAsync(id);
        if (e is not null)
        {
            db.Escrituras.Remove(e);
            await db.SaveChangesAsync();
        }
    }

    // ---------------------------------------------------------------- notarios

    public async Task<List<Notario>> NotariosAsync()
    {
        await using var db = Contexto();
        return await db.Notarios.AsNoTracking().OrderBy(n => n.Nombre).ToListAsync();
    }

    public async Task GuardarAsync(Notario notario)
    {
        await using var db = Contexto();
        await UpsertAsync(db, notario);
    }

    // ------------------------------------------------------------- perfiles impr.

    public async Task<List<PerfilImpresion>> PerfilesAsync()
    {
        await using var db = Contexto();
        // Default profiles come first, so PerfilPredeterminadoAsync takes the default or, if none
        // is marked, the first by name. An empty table makes it return a new unsaved profile.
        return await db.PerfilesImpresion.AsNoTracking()
            .OrderByDescending(p => p.Predeterminado).ThenBy(p => p.Nombre).ToListAsync();
    }

    /// <summary>Perfil predeterminado; garantiza que exista siempre uno usable.</summary>
    public async Task<PerfilImpresion> PerfilPredeterminadoAsync()
        => (await PerfilesAsync()).FirstOrDefault() ?? new PerfilImpresion { Predeterminado = true };

    public async Task GuardarAsync(PerfilImpresion perfil)
    {
        await using var db = Contexto();
        if (perfil.Predeterminado)
        {
            // Excluding perfil.Id avoids tracking a second instance with the same key, which would
            // make the later Update throw. The cleared flags are saved by the SaveChanges inside
            // UpsertAsync, together with the profile.
            var otros = await db.PerfilesImpresion.Where(p => p.Id != perfil.Id && p.Predeterminado).ToListAsync();
            foreach (var o in otros) o.Predeterminado = false;
        }
        await UpsertAsync(db, perfil);
    }

    public async Task MarcarPredeterminadoAsync(Guid id)
    {
        await using var db = Contexto();
        var todos = await db.PerfilesImpresion.ToListAsync();
        // Exactly one profile ends up default when the id exists; an unknown id leaves none
        // marked.
        foreach (var p in todos) p.Predeterminado = p.Id == id;
        await db.SaveChangesAsync();
    }

    public async Task EliminarPerfilAsync(Guid id)
    {
        await using var db = Contexto();
        var todos = await db.PerfilesImpresion.ToListAsync();
        // The count check runs before the lookup, so the last remaining profile can never be
        // removed.
        if (todos.Count <= 1)
            throw new InvalidOperationException("Debe existir al menos un perfil de impresión.");

        // An id that isn't in the table throws from First.
        var p = todos.First(x => x.Id == id);
        db.PerfilesImpresion.Remove(p);
        // The replacement default is whichever other profile comes first in load order.
        if (p.Predeterminado)
            todos.First(x => x.Id != id).Predeterminado = true;

        await db.SaveChangesAsync();
    }

    /// <summary>Copia de un perfil con otro nombre e impresora, no predeterminada.</summary>
    public static PerfilImpresion Copiar(PerfilImpresion o, string nombre, string impresora)
        => new()
        {
            Nombre = nombre, Impresora = impresora, Predeterminado = false,
            PapelAnchoMm = o.PapelAnchoMm, PapelAltoMm = o.PapelAltoMm,
            FrenteSuperiorMm = o.FrenteSuperiorMm, FrenteIzquierdoMm = o.FrenteIzquierdoMm,
            FrenteDerechoMm = o.FrenteDerechoMm,
            FrenteCalibracionXMm = o.FrenteCalibracionXMm, FrenteCalibracionYMm = o.FrenteCalibracionYMm,
            VueltoSuperiorMm = o.VueltoSuperiorMm, VueltoIzquierdoMm = o.VueltoIzquierdoMm,
            VueltoDerechoMm = o.VueltoDerechoMm,
            VueltoCalibracionXMm = o.VueltoCalibracionXMm, VueltoCalibracionYMm = o.VueltoCalibracionYMm,
            RenglonesPorCara = o.RenglonesPorCara, AltoRenglonMm = o.AltoRenglonMm,
            ElevacionTextoMm = o.ElevacionTextoMm, DesplazamientoEntrelineaMm = o.DesplazamientoEntrelineaMm,
            FuenteNombre = o.FuenteNombre, FuenteTamanoPt = o.FuenteTamanoPt,
            Justificar = o.Justificar, Relleno = o.Relleno,
            CompensarAreaImprimible = o.CompensarAreaImprimible,
            ModoPrevencion = o.ModoPrevencion,
            HojaBocaAbajo = o.HojaBocaAbajo,
            EncabezadoEntraPrimero = o.EncabezadoEntraPrimero,
            Tipo = o.Tipo,
        };

    // ---------------------------------------------------------------- plantillas

    public async Task<List<Plantilla>> PlantillasAsync()
    {
        await using var db = Contexto();
        // Sorted by category, then name.
        return await db.Plantillas.AsNoTracking()
            .OrderBy(p => p.Categoria).ThenBy(p => p.Nombre).ToListAsync();
    }

    public async Task GuardarAsync(Plantilla plantilla)
    {
        await using var db = Contexto();
        await UpsertAsync(db, plantilla);
    }

    public async Task EliminarPlantillaAsync(Guid id)
    {
        await using var db = Contexto();
        // An unknown id does nothing.
        var p = await db.Plantillas.FindAsync(id);
        if (p is not null)
        {
            db.Plantillas.Remove(p);
            await db.SaveChangesAsync();
        }
    }

    // ---------------------------------------------------------------- util

    /// <summary>Inserta o actualiza una entidad lista para persistir (sin navegaciones).</summary>
    private static async Task UpsertAsync<T>(ProtocoloDbContext db, T entidad) where T : EntidadBase
    {
        // IgnoreQueryFilters lets a row hidden by any global filter still count as existing, so it
        // is updated rather than inserted a second time. AsNoTracking keeps this check from
        // attaching a copy that would clash with the Update.
        var existe = await db.Set<T>().IgnoreQueryFilters().AsNoTracking()
            .AnyAsync(x => x.Id == entidad.Id);
        // Update marks every property as modified, so every column is overwritten from the given
        // object. The save also commits anything else already tracked by this context, such as the
        // profiles cleared in GuardarAsync.
        if (existe) db.Set<T>().Update(entidad);
        else db.Set<T>().Add(entidad);
        await db.SaveChangesAsync();
    }
}
