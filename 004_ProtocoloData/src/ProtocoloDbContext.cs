using Microsoft.EntityFrameworkCore;
using Protocolo.Core.Dominio;

namespace Protocolo.Data;

public sealed class ProtocoloDbContext : DbContext
{
    public ProtocoloDbContext(DbContextOptions<ProtocoloDbContext> options) : base(options) { }

    public DbSet<Notario> Notarios => Set<Notario>();
    public DbSet<LibroProtocolo> Libros => Set<LibroProtocolo>();
    public DbSet<Escritura> Escrituras => Set<Escritura>();
    public DbSet<PerfilImpresion> PerfilesImpresion => Set<PerfilImpresion>();
    public DbSet<Plantilla> Plantillas => Set<Plantilla>();

    protected override void OnModelCreating(ModelBuilder mb)
    {
        mb.Entity<Notario>(e =>
        {
            e.ToTable("Notarios");
            e.Property(x => x.Nombre).HasMaxLength(200);
            // Flagged rows are left out of every query on this set unless filters are ignored.
            e.HasQueryFilter(x => !x.Eliminado);
        });

        mb.Entity<LibroProtocolo>(e =>
        {
            e.ToTable("Libros");
            e.HasIndex(x => x.Numero); // no único: varios notarios pueden coincidir
            // Books outlive their notary. A delete only flags the notary (MarcarAuditoria), so the
            // relation leaves NotarioId as it is and a restored notary keeps its books.
            e.HasOne(x => x.Notario)
             .WithMany()
             .HasForeignKey(x => x.NotarioId)
             .OnDelete(DeleteBehavior.ClientNoAction);
            e.HasQueryFilter(x => !x.Eliminado);
        });

        mb.Entity<Escritura>(e =>
        {
            e.ToTable("Escrituras");
            // Non-unique; serves lookups of a deed by book and number.
            e.HasIndex(x => new { x.LibroId, x.Numero });
            e.HasIndex(x => x.ModificadoUtc);      // para delta sync
            e.Property(x => x.Acto).HasMaxLength(300);
            // Not mapped to a column; its value exists only in memory.
            e.Ignore(x => x.FoliosTexto);
            e.Ignore(x => x.VistaEtiquetas);       // cache derivado, no se persiste
            e.Ignore(x => x.Coincidencia);         // derivada de búsqueda, no se persiste
            e.HasOne(x => x.Libro)
             .WithMany(l => l.Escrituras)
             .HasForeignKey(x => x.LibroId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasQueryFilter(x => !x.Eliminado);
        });

        mb.Entity<PerfilImpresion>(e =>
        {
            e.ToTable("PerfilesImpresion");
            e.HasQueryFilter(x => !x.Eliminado);
        });

        mb.Entity<Plantilla>(e =>
        {
            e.ToTable("Plantillas");
            e.HasQueryFilter(x => !x.Eliminado);
        });

        // Índice ModificadoUtc en todas las entidades base (delta sync por tabla)
        foreach (var tipo in mb.Model.GetEntityTypes().Where(t => typeof(EntidadBase).IsAssignableFrom(t.ClrType)).ToList())
            mb.Entity(tipo.ClrType).HasIndex(nameof(EntidadBase.ModificadoUtc));
    }

    // Auditoría automática: toda escritura actualiza ModificadoUtc
    // y todo borrado es lógico (base del delta sync y de la papelera).
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // This must run before base.SaveChanges, because the state changes it makes decide what
        // SQL is generated.
        MarcarAuditoria();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
                                               CancellationToken ct = default)
    {
        MarcarAuditoria();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, ct);
    }

    private void MarcarAuditoria()
    {
        // Read once, so every row stamped in the same save shares one timestamp.
        var ahora = DateTime.UtcNow;
        // Only EntidadBase entries are stamped; other tracked types pass through unchanged.
        foreach (var entry in ChangeTracker.Entries<EntidadBase>())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    // CreadoUtc is set only here, on insert, and never touched afterwards.
                    entry.Entity.CreadoUtc = ahora;
                    entry.Entity.ModificadoUtc = ahora;
                    break;
                case EntityState.Modified:
                    entry.Entity.ModificadoUtc = ahora;
                    break;
                // A delete becomes an UPDATE that keeps the row, so the flag and time reach sync;
                // the query filters then hide it.
                case EntityState.Deleted:
                    // Borrado lógico + marca para sync.
                    entry.State = EntityState.Modified;
                    entry.Entity.Eliminado = true;
                    entry.Entity.ModificadoUtc = ahora;
                    break;
            }
        }
    }
}
