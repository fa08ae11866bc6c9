/*
 * Adds the SimpleReportEditings set and maps it so that each ReportId can appear on only one
 * editing row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ElnoVel.SourceData.Data;

public partial class SourceDataDbContext
{
    public DbSet<SimpleReportEditing> SimpleReportEditings => Set<SimpleReportEditing>();
}

public class SimpleReportEditingConfiguration : IEntityTypeConfiguration<SimpleReportEditing>
{
    public void Configure(EntityTypeBuilder<SimpleReportEditing> builder)
    {
        // OnModelCreating picks this mapping up through ApplyConfigurationsFromAssembly.
        builder.HasIndex(e => e.ReportId).IsUnique();
    }
}
