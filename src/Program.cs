/*
 * Builds and runs the web host. It registers the framework core, the source data module, its web
 * module, MVC controllers with Newtonsoft JSON, and AutoMapper. Before serving, it seeds users,
 * creates the database if it is missing and runs the application data migrations. It then adds
 * authentication, routing, authorization and the controller endpoints.
 */
using AppFrm.Core;
using AppFrm.Core.ApplicationMigration;
using ElnoVel.SourceData;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Options;
using ElnoVel.SourceData.Web.Module;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddAppFrmCore();
builder.Services.AddSourceDataModule(builder.Configuration);
var profiles = new List<AutoMapper.Profile>();
// The profile list goes to the web module first, so AutoMapper sees whatever profiles are in the
// list by the time it is configured.
builder.Services.AddSourceDataWebModule(profiles);
builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddAutoMapper(c => c.AddProfiles(profiles));
builder.Services.Configure<DataContainerTypeOptions>(builder.Configuration.GetSection("DataContainer"));

var app = builder.Build();

await AppFrm.Core.ServiceCollectionExtensions.SeedUsersAsync(app.Services, app.Configuration);
// EnsureCreatedAsync creates the schema only when the database does not exist yet, and the data
// migrations below need that schema.
using (var scope = app.Services.CreateScope())
    await scope.ServiceProvider.GetRequiredService<SourceDataDbContext>().Database.EnsureCreatedAsync();
await ApplicationMigrationRunner.RunAsync<ApplicationDataMigration>(app.Services);

app.UseAuthentication();
// Signed in before routing: the OData model is built while the endpoint is matched, by the caller's specialties.
app.UseRouting();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program
{
}
