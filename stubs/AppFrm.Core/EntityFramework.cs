// Stand-in for AppFrm.Core.EntityFramework / Entities of the maker's framework (not served): the framework
// DB (users, roles, role claims, applied migrations) on SQLite.
using AppFrm.Core.ApplicationMigration;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace AppFrm.Core.Entities
{
    public class CoreRole : IdentityRole
    {
    }
}

namespace AppFrm.Core.EntityFramework
{
    using AppFrm.Core.Entities;

    public interface ICoreDbContext : IDisposable
    {
        DbSet<CoreRole> Roles { get; }
        DbSet<IdentityRoleClaim<string>> RoleClaims { get; }
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public interface IDomainSpecificDbContextFactory<T>
    {
        T CreateDbContext(string connectionStringName);
    }

    public class CoreDbContext : IdentityDbContext<IdentityUser, CoreRole, string>, ICoreDbContext
    {
        public CoreDbContext(DbContextOptions<CoreDbContext> options) : base(options)
        {
        }

        public DbSet<AppliedMigration> AppliedMigrations => Set<AppliedMigration>();

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            builder.Entity<AppliedMigration>().HasKey(m => m.Id);
        }
    }

    public class CoreDbContextFactory : IDomainSpecificDbContextFactory<ICoreDbContext>
    {
        private readonly IConfiguration _configuration;

        public CoreDbContextFactory(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public ICoreDbContext CreateDbContext(string connectionStringName) => Create(connectionStringName);

        public CoreDbContext Create(string connectionStringName = "Default")
        {
            var options = new DbContextOptionsBuilder<CoreDbContext>()
                .UseSqlite(_configuration.GetConnectionString(connectionStringName)).Options;
            return new CoreDbContext(options);
        }
    }
}
