/*
 * Builds a PosLocalDbContext for EF Core design-time tooling, using SQLite at the file path from
 * PosLocalDbContext.GetDatabasePath; the args are not used.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Brilalin.LordaZo.Core.Data;

public class PosLocalDbContextFactory : IDesignTimeDbContextFactory<PosLocalDbContext>
{
    public PosLocalDbContext CreateDbContext(string[] args)
    {
        var dbPath = PosLocalDbContext.GetDatabasePath();

        var optionsBuilder = new DbContextOptionsBuilder<PosLocalDbContext>();
        optionsBuilder.UseSqlite($"Data Source={dbPath}");

        return new PosLocalDbContext(optionsBuilder.Options);
    }
}
