/*
 * Grants the permission claim "dataContainer.allDataContainers.admin" to the role named "Super
 * administrator" as an application data migration. MigrateAsync opens a core context for the
 * "Default" connection, looks up the role by exact name, checks for a matching role claim, and
 * inserts and saves one only when none exists. Running it again therefore adds no duplicate claim.
 */
using AppFrm.Core.ApplicationMigration;
using AppFrm.Core.Entities;
using AppFrm.Core.EntityFramework;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ElnoVel.SourceData.Web.ApplicationMigrations
{
    public class AddDataContainerAdminPermission : IApplicationMigrationHandler<ApplicationDataMigration>
    {
        private readonly IDomainSpecificDbContextFactory<ICoreDbContext> _coreDbContextFactory;

        /// <summary>
        /// The fixed Id identifies this migration, so it must not change once the migration has
        /// been applied anywhere.
        /// </summary>
        public Guid Id => Guid.Parse("4add1c04-321b-4395-a463-4f4ca580298a");

        public string Description => "A SuperAdmin role-hoz hozzáadja a dataContainer.allDataContainers.admin jogosultságot";

        public List<Guid> DependsOn => [];

        public AddDataContainerAdminPermission(IDomainSpecificDbContextFactory<ICoreDbContext> coreDbContextFactory)
        {
            _coreDbContextFactory = coreDbContextFactory;
        }

        public async Task MigrateAsync()
        {
            using ICoreDbContext dbContext = _coreDbContextFactory.CreateDbContext("Default");

            var adminRole = await dbContext.Roles.FirstOrDefaultAsync(r => r.Name == "Super administrator");
            // If no role has exactly this name, the migration does nothing and raises no error.
            if (adminRole != null)
            {
                bool exists = await dbContext.RoleClaims.AnyAsync(c =>
                    c.RoleId == adminRole.Id &&
                    c.ClaimType == "permission" &&
                    c.ClaimValue == "dataContainer.allDataContainers.admin");

                if (!exists)
                {
                    await dbContext.RoleClaims.AddAsync(new IdentityRoleClaim<string>
                    {
                        RoleId = adminRole.Id,
                        ClaimType = "permission",
                        ClaimValue = "dataContainer.allDataContainers.admin",
                    });

                    // Saving happens only on the insert path, so a run that finds the claim
                    // already present writes nothing.
                    await dbContext.SaveChangesAsync();
                }
            }
        }
    }
}
