/*
 * Builds a ProtocoloDbContext on a fixed SQLite file, whatever arguments the tool passes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Protocolo.Data;

/// <summary>
/// Solo para el diseño de migraciones (dotnet-ef).
/// </summary>
public sealed class ProtocoloDbContextFactory : IDesignTimeDbContextFactory<ProtocoloDbContext>
{
    public ProtocoloDbContext CreateDbContext(string[] args)
    {
        // The relative path resolves against the tool's working directory.
        var opts = new DbContextOptionsBuilder<ProtocoloDbContext>()
            .UseSqlite("Data Source=protocolo_diseno.db")
            .Options;
        return new ProtocoloDbContext(opts);
    }
}
