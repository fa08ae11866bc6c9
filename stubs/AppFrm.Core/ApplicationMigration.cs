// Stand-in for AppFrm.Core.ApplicationMigration of the maker's framework (not served): one-time data migrations.
using AppFrm.Core.EntityFramework;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AppFrm.Core.ApplicationMigration;

public interface IApplicationMigrationHandler<T>
{
    Guid Id { get; }
    string Description { get; }
    List<Guid> DependsOn { get; }
    Task MigrateAsync();
}

public class ApplicationDataMigration
{
}

public class AppliedMigration
{
    public Guid Id { get; set; }
    public string Description { get; set; }
    public DateTime AppliedAt { get; set; }
}

public static class ApplicationMigrationRunner
{
    /// <summary>Runs each registered handler once, after those it depends on, and records its Id.</summary>
    public static async Task RunAsync<T>(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var handlers = scope.ServiceProvider.GetServices<IApplicationMigrationHandler<T>>().ToDictionary(h => h.Id);
        using var db = scope.ServiceProvider.GetRequiredService<IDomainSpecificDbContextFactory<ICoreDbContext>>().CreateDbContext("Default");
        var core = (CoreDbContext)db;
        var done = (await core.AppliedMigrations.Select(m => m.Id).ToListAsync()).ToHashSet();

        async Task Run(IApplicationMigrationHandler<T> handler, HashSet<Guid> visiting)
        {
            if (done.Contains(handler.Id))
                return;
            if (!visiting.Add(handler.Id))
                throw new InvalidOperationException($"Circular migration dependency at {handler.Id}");
            foreach (var dependency in handler.DependsOn)
            {
                if (!handlers.TryGetValue(dependency, out var required) && !done.Contains(dependency))
                    throw new InvalidOperationException($"Migration {handler.Id} depends on unknown migration {dependency}");
                if (required != null)
                    await Run(required, visiting);
            }
            await handler.MigrateAsync();
            core.AppliedMigrations.Add(new AppliedMigration { Id = handler.Id, Description = handler.Description, AppliedAt = DateTime.UtcNow });
            await core.SaveChangesAsync();
            done.Add(handler.Id);
        }

        foreach (var handler in handlers.Values)
            await Run(handler, new HashSet<Guid>());
    }
}
