/*
 * Supplies a context to design-time tooling by building SQLite options for the file app.db,
 * resolved against the tool's current working directory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace IxveRo.Data;

public class PelvaZaDbContextFactory : IDesignTimeDbContextFactory<PelvaZaDbContext>
{
    public PelvaZaDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<PelvaZaDbContext>();
        optionsBuilder.UseSqlite("Filename=app.db");
        return new PelvaZaDbContext(optionsBuilder.Options);
    }
}
