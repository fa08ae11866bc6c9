/*
 * Registers the sets for container definitions, their columns, specialties and specialty users.
 * OnModelCreating maps the columns as cascading children of a definition and keeps the claim and
 * sort lists inside their owner's row as JSON. It then applies every configuration class in the
 * assembly, which brings in the mappings from the other partial files.
 */
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using Microsoft.EntityFrameworkCore;

namespace ElnoVel.SourceData.Data;

/// <summary>Data-container metadata (connection string "SourceData"); each area adds its sets in a partial file
/// and its mapping in an IEntityTypeConfiguration.</summary>
public partial class SourceDataDbContext : DbContext
{
    public SourceDataDbContext(DbContextOptions<SourceDataDbContext> options) : base(options)
    {
    }

    public DbSet<SourceDataDefinition> SourceDataDefinitions => Set<SourceDataDefinition>();
    public DbSet<SourceDataColumn> SourceDataColumns => Set<SourceDataColumn>();
    public DbSet<SpecialtyListItemDto> Specialties => Set<SpecialtyListItemDto>();
    public DbSet<SpecialtyUser> SpecialtyUsers => Set<SpecialtyUser>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<SourceDataDefinition>(e =>
        {
            // Deleting a definition deletes its column rows with it.
            e.HasMany(d => d.Columns).WithOne().HasForeignKey(c => c.SourceDataDefinitionId).OnDelete(DeleteBehavior.Cascade);
            // Claims and sorting columns have no table of their own; they are serialized into a
            // JSON column of the definition row.
            e.OwnsMany(d => d.Claims, c => c.ToJson());
            e.OwnsMany(d => d.SortingColumns, c => c.ToJson());
            // Every query on definitions loads Columns without an explicit Include, so callers can
            // read definition.Columns directly.
            e.Navigation(d => d.Columns).AutoInclude();
        });
        modelBuilder.Entity<SourceDataColumn>().OwnsMany(c => c.Claims, c => c.ToJson());
        // This call must come after the explicit mappings above so that classes such as
        // SimpleReportEditingConfiguration are also applied.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(SourceDataDbContext).Assembly);
    }
}
