/*
 * Starts the real web program for tests, with both SQLite databases and the upload folder moved
 * into a fresh temporary directory for each factory instance, and deletes that directory on
 * dispose. Tests call it over HTTP through As, which names the caller in the X-User header, or
 * directly through its service provider, where CreateContainerAsync stores a definition, creates
 * its row table and inserts rows. SampleDefinition and Row build the usual two-column container
 * and its rows.
 */
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace ElnoVel.Tests;

/// <summary>The real program on its own SQLite files.</summary>
public class AppFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A new GUID per instance keeps factories apart, including a second factory created inside a
    /// test, so none shares database files with another.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "elnovel-tests-" + Guid.NewGuid().ToString("N"));

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Runs while the host is being configured, so the directory exists before SQLite opens the
        // files named in the connection strings.
        Directory.CreateDirectory(_directory);
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={Path.Combine(_directory, "core.db")}");
        builder.UseSetting("ConnectionStrings:SourceData", $"Data Source={Path.Combine(_directory, "sourcedata.db")}");
        builder.UseSetting("UploadFolder", Path.Combine(_directory, "uploads"));
    }

    /// <summary>A client whose requests name the user in X-User (none when null).</summary>
    public HttpClient As(string user)
    {
        var client = CreateClient();
        if (user != null)
            client.DefaultRequestHeaders.Add("X-User", user);
        return client;
    }

    /// <summary>Stores a definition, creates its row table and puts the rows in; answers its id.</summary>
    public async Task<int> CreateContainerAsync(SourceDataDefinition definition, params IDictionary<string, object>[] rows)
    {
        // The context and the row service come from one scope, so both are disposed together when
        // the method returns.
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SourceDataDbContext>();
        db.SourceDataDefinitions.Add(definition);
        // Saving assigns definition.Id, which is returned at the end; the row table is created
        // only after the definition is stored.
        await db.SaveChangesAsync();
        var rowService = scope.ServiceProvider.GetRequiredService<ISourceDataService>();
        await rowService.CreateTableAsync(definition);
        foreach (var row in rows)
            await rowService.InsertRowAsync(definition, row);
        return definition.Id;
    }

    /// <summary>A container with columns Name (String, key) and Amount (Int), and ViewData, ExportData, EditData.</summary>
    public static SourceDataDefinition SampleDefinition(string table, DataContainerType type = DataContainerType.SourceData) => new()
    {
        Name = table,
        DbTableName = table,
        DataContainerType = type,
        Operations = [DataContainerOperation.ViewData, DataContainerOperation.ExportData, DataContainerOperation.EditData],
        Columns =
        [
            new() { DbColumnName = "Name", DisplayedName = "Name", Type = DataContainerDataType.String, IsKey = true, Order = 0 },
            new() { DbColumnName = "Amount", DisplayedName = "Amount", Type = DataContainerDataType.Int, Order = 1 }
        ]
    };

    /// <summary>
    /// Amount is a long, matching the 64-bit values the tests read back, such as 3L and -3L.
    /// </summary>
    public static Dictionary<string, object> Row(string name, long amount) => new() { ["Name"] = name, ["Amount"] = amount };

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The base host is disposed first. Deleting the directory is best effort: an IOException,
        // such as a file still held open, leaves the directory in place instead of failing
        // disposal.
        try { Directory.Delete(_directory, true); } catch (IOException) { }
    }
}
