/*
 * Exposes invalid import rows as a set on the shared data-container context.
 */
using ElnoVel.SourceData.Import;
using Microsoft.EntityFrameworkCore;

namespace ElnoVel.SourceData.Data;

public partial class SourceDataDbContext
{
    public DbSet<InvalidDataRow> InvalidDataRows => Set<InvalidDataRow>();
}
