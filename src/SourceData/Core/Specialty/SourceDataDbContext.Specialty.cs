/*
 * Adds the specialty master-data filter table and column authority table to the partial
 * source-data context.
 */
using ElnoVel.SourceData.Specialty;
using Microsoft.EntityFrameworkCore;

namespace ElnoVel.SourceData.Data;

public partial class SourceDataDbContext
{
    public DbSet<SpecialtyMasterDataConfiguration> SpecialtyMasterDataConfigurations => Set<SpecialtyMasterDataConfiguration>();
    public DbSet<SpecialtyMasterDataAuthority> SpecialtyMasterDataAuthorities => Set<SpecialtyMasterDataAuthority>();
}
