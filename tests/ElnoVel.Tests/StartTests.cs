/*
 * Tests on startup behaviour that share one AppFactory through the class fixture, so these tests
 * share one host and its database. One test checks the authentication and permission answers of an
 * admin-only action for no user, an unknown user, a plain user and the admin. Two tests check the
 * migration that adds the data container admin permission claim: it leaves exactly one claim after
 * running again, it records itself as applied, and on a fresh database where no role is added it
 * adds nothing.
 */
using AppFrm.Core.ApplicationMigration;
using AppFrm.Core.EntityFramework;
using ElnoVel.SourceData.Web.ApplicationMigrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Net;

namespace ElnoVel.Tests;

public class StartTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;

    public StartTests(AppFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task AdminOnlyActionAnswersByPermission()
    {
        // No user gives 401 and a known user without the permission gives 403. An unknown name is
        // treated like no user at all and also gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.As(null).GetAsync("/api/SourceData/Specialty/Exists/x")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _factory.As("user").GetAsync("/api/SourceData/Specialty/Exists/x")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.As("nobody").GetAsync("/api/SourceData/Specialty/Exists/x")).StatusCode);
        var admin = await _factory.As("admin").GetAsync("/api/SourceData/Specialty/Exists/x");
        Assert.Equal(HttpStatusCode.OK, admin.StatusCode);
        // The body is the bare JSON value false, since no specialty named "x" exists.
        Assert.Equal("false", await admin.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AdminPermissionMigrationRunsOnce()
    {
        // Creating a client starts the host, so startup migrations have run before the claims are
        // counted.
        _factory.CreateClient();
        var dbFactory = _factory.Services.GetRequiredService<CoreDbContextFactory>();
        async Task<int> ClaimCount()
        {
            using var db = dbFactory.Create();
            return await db.RoleClaims.CountAsync(c => c.ClaimType == "permission" && c.ClaimValue == "dataContainer.allDataContainers.admin");
        }

        // After startup there is exactly one such claim. Running the runner again and then the
        // migration directly still leaves one, so repeat runs add no duplicate.
        Assert.Equal(1, await ClaimCount());
        await ApplicationMigrationRunner.RunAsync<ApplicationDataMigration>(_factory.Services);
        await new AddDataContainerAdminPermission(dbFactory).MigrateAsync();
        Assert.Equal(1, await ClaimCount());
        using (var db = dbFactory.Create())
            Assert.True(await db.AppliedMigrations.AnyAsync(m => m.Id == Guid.Parse("4add1c04-321b-4395-a463-4f4ca580298a")));
    }

    [Fact]
    public async Task AdminPermissionMigrationWithoutRoleAddsNothing()
    {
        // A unique file in the temp folder keeps this database apart from the shared fixture and
        // from other runs.
        var file = Path.Combine(Path.GetTempPath(), $"elnovel-norole-{Guid.NewGuid():N}.db");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:Default"] = $"Data Source={file}" }).Build();
        var dbFactory = new CoreDbContextFactory(configuration);
        using (var db = dbFactory.Create())
            await db.Database.EnsureCreatedAsync();

        // No role is added to this database before the migration runs, and the claims table stays
        // empty afterwards.
        await new AddDataContainerAdminPermission(dbFactory).MigrateAsync();

        using (var db = dbFactory.Create())
            Assert.Empty(db.RoleClaims);
    }
}
