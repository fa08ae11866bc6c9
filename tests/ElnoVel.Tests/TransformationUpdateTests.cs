/*
 * Integration tests that call the transformation update HTTP endpoints on an in-process host, then
 * check the target rows, history, logs and access rules through services resolved from that host.
 * Each test builds its own AppFactory and seeds containers, and two of them also seed a two-step
 * transformation through SetUpAsync. The tests post an update request, poll its status with
 * WaitAsync until it leaves Queued or Running, and read rows back with RowsAsync. The cancel test
 * stops the background worker first, so its queued job is never picked up.
 */
using System.Net.Http.Json;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using ElnoVel.SourceData.Transformation;
using ElnoVel.SourceData.Transformation.DTOs;
using ElnoVel.SourceData.Transformation.Steps;
using ElnoVel.SourceData.Transformation.Steps.StoreToDataContainer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElnoVel.Tests;

public class TransformationUpdateTests
{
    /// <summary>
    /// Route prefix for the source-data endpoints; the report test spells out its own prefix
    /// inline.
    /// </summary>
    private const string Api = "/api/SourceData/Transformation/";

    /// <summary>
    /// Seeds a source with rows a:1 and b:2 and a target of the given type holding old:9. It then
    /// stores a transformation directly in the database: a Source step (order 0) reading the
    /// source, then a StoreToDataContainer step (order 1) that maps Name and Amount into the
    /// target.
    /// </summary>
    private static async Task<(int Source, int Target, int Transformation, int StoreStep)> SetUpAsync(AppFactory app, DataContainerType targetType)
    {
        var source = await app.CreateContainerAsync(AppFactory.SampleDefinition("Src"), AppFactory.Row("a", 1), AppFactory.Row("b", 2));
        var target = await app.CreateContainerAsync(AppFactory.SampleDefinition("Tgt", targetType), AppFactory.Row("old", 9));
        // The DbContext is resolved from a created scope rather than from the root provider.
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SourceDataDbContext>();
        var transformation = new DataTransformation { Name = "T" };
        transformation.Steps.Add(new TransformationStep { Order = 0, StepType = TransformationStepType.Source,
            Settings = JsonConvert.SerializeObject(new ModifySourceTransformationStepCommand { DataContainerId = source }) });
        transformation.Steps.Add(new TransformationStep { Order = 1, StepType = TransformationStepType.StoreToDataContainer,
            Settings = JsonConvert.SerializeObject(new AddStoreToDataContainerStepCommand { TargetDataContainerId = target,
                ColumnMappings = [new() { SourceColumn = "Name", TargetColumn = "Name" }, new() { SourceColumn = "Amount", TargetColumn = "Amount" }] }) });
        db.Transformations.Add(transformation);
        await db.SaveChangesAsync();
        // The ids are read after SaveChangesAsync, which assigns them; Steps[1] is the store step
        // because it was added second.
        return (source, target, transformation.Id, transformation.Steps[1].Id);
    }

    private static async Task<JToken> GetAsync(HttpClient client, string url) => JToken.Parse(await client.GetStringAsync(url));

    /// <summary>Polls the status until the update is no longer queued or running (at most 20 s).</summary>
    private static async Task<JToken> WaitAsync(HttpClient client, string url)
    {
        for (var i = 0; i < 80; i++)
        {
            var status = await GetAsync(client, url);
            // Status is compared as an int JSON number, and any other status (Succeeded, Failed,
            // Cancelled) ends the polling, so callers must assert which outcome they got.
            if ((int)status["Status"] is not ((int)TransformationUpdateStatus.Queued or (int)TransformationUpdateStatus.Running))
                return status;
            await Task.Delay(250);
        }
        throw new TimeoutException(url);
    }

    private static async Task<List<string>> RowsAsync(AppFactory app, int containerId)
    {
        using var scope = app.Services.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<ISourceDataService>().GetSourceDataAsync(containerId, SpecialtyFilterContext.NoFilter());
        // Formats each row as Name:Amount, for example "a:1", so expectations are plain strings in
        // the order the service returns them.
        return result.Rows.Select(r => $"{r["Name"]}:{r["Amount"]}").ToList();
    }

    [Fact]
    public async Task TargetTableUpdateReplacesTargetRowsKeepsHistoryAndLogs()
    {
        using var app = new AppFactory();
        var (source, target, transformation, storeStep) = await SetUpAsync(app, DataContainerType.DataContainer);
        var admin = app.As("admin");

        // This endpoint's items are read with lowercase "id", while TargetDataContainers below is
        // read with "Id"; JToken indexers are case-sensitive.
        var enabled = (await GetAsync(admin, $"{Api}{transformation}/Step/GetAllEnabledDataContainerForStore/{storeStep}")).Select(c => (int)c["id"]).ToList();
        Assert.Contains(target, enabled);
        Assert.DoesNotContain(source, enabled);
        Assert.Equal(target, (int)(await GetAsync(admin, $"{Api}{transformation}/TargetDataContainers")).Single()["Id"]);

        // Both target and source ids are posted, but the response array must hold exactly one
        // entry.
        var response = await admin.PostAsJsonAsync(Api + "TransformationTargetTable/Update", new { TargetDataContainerIds = new[] { target, source } });
        Assert.Single(JArray.Parse(await response.Content.ReadAsStringAsync()));
        var status = await WaitAsync(admin, $"{Api}GetTransformationTargetTableUpdateStatus/{target}");
        Assert.Equal((int)TransformationUpdateStatus.Succeeded, (int)status["Status"]);

        // old:9 is gone from the target, replaced by the two source rows.
        Assert.Equal(["a:1", "b:2"], await RowsAsync(app, target));
        using (var scope = app.Services.CreateScope())
        {
            var rows = scope.ServiceProvider.GetRequiredService<ISourceDataService>();
            // The row displaced by the update is still reachable through the target's history.
            var history = await rows.GetHistoryAsync(await scope.ServiceProvider.GetRequiredService<ISourceDataDefinitionService>()
                .GetSourceDataDefinitionAsync(target, SpecialtyFilterContext.NoFilter()));
            Assert.Equal("old", history.Single()["Name"]);
        }
        // RowCount 2 matches the two source rows; the same log is fetched by target id and by
        // transformation id.
        Assert.Equal(2, (int)(await GetAsync(admin, $"{Api}DataTransformationLogs/{target}")).Single()["RowCount"]);
        Assert.Equal(2, (int)(await GetAsync(admin, $"{Api}DataTransformationLogsByTransformationId/{transformation}")).Single()["RowCount"]);
        // A client acting as "user" is refused the status endpoint with 403.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await app.As("user").GetAsync($"{Api}GetTransformationTargetTableUpdateStatus/{target}")).StatusCode);
    }

    [Fact]
    public async Task MasterDataUpdateRefillsContainerAndLogs()
    {
        using var app = new AppFactory();
        var (source, target, _, _) = await SetUpAsync(app, DataContainerType.MasterData);
        var admin = app.As("admin");

        var response = await admin.PostAsJsonAsync(Api + "MasterDataContainer/Update", new { MasterDataContainerId = target });
        // This endpoint answers with a single Guid job id, which must equal the Id reported by the
        // status poll.
        var id = JToken.Parse(await response.Content.ReadAsStringAsync()).ToObject<Guid>();
        var status = await WaitAsync(admin, $"{Api}MasterDataContainerUpdateStatus/{target}");
        Assert.Equal(id, (Guid)status["Id"]);
        Assert.Equal((int)TransformationUpdateStatus.Succeeded, (int)status["Status"]);
        Assert.Equal(["a:1", "b:2"], await RowsAsync(app, target));
        Assert.Equal(2, (int)(await GetAsync(admin, $"{Api}MasterDataContainerUpdateLogs/{target}")).Single()["RowCount"]);

        // a container that is not master data is refused and keeps its rows
        await admin.PostAsJsonAsync(Api + "MasterDataContainer/Update", new { MasterDataContainerId = source });
        // The source was created without an explicit type, and the request for it still ends in a
        // terminal status through polling.
        var refused = await WaitAsync(admin, $"{Api}MasterDataContainerUpdateStatus/{source}");
        // Comparing a tuple asserts the Failed status and the unchanged rows a:1,b:2 in one check.
        Assert.Equal(((int)TransformationUpdateStatus.Failed, "a:1,b:2"), ((int)refused["Status"], string.Join(",", await RowsAsync(app, source))));
        Assert.Contains("not a master-data", (string)refused["Message"]);
    }

    [Fact]
    public async Task SimpleReportUpdateRebuildsResultFromNewModifiedAndUnchangedRows()
    {
        using var app = new AppFactory();
        var result = await app.CreateContainerAsync(AppFactory.SampleDefinition("Result", DataContainerType.DataContainer), AppFactory.Row("old", 9));
        var report = AppFactory.SampleDefinition("Rep", DataContainerType.Report);
        // Points the report at the result container through SimpleReport in CommonSettings.
        report.CommonSettings = JsonConvert.SerializeObject(new DataContainerCommonSettingsDto { SimpleReport = new() { ResultDataContainerDefinitionId = result } });
        // Builds five rows r0:0 to r4:4 whose ModificationType is null, 1, 2, 3 and 4 in turn; the
        // expectation below keeps r0 to r2, so only rows with null, 1 or 2 reach the result.
        var rows = new long?[] { null, 1, 2, 3, 4 }.Select((type, i) => (IDictionary<string, object>)new Dictionary<string, object>(AppFactory.Row("r" + i, i)) { ["ModificationType"] = type });
        var reportId = await app.CreateContainerAsync(report, rows.ToArray());
        var admin = app.As("admin");

        var response = await admin.PostAsJsonAsync("/api/Report/Transformation/SimpleReportTransformationTargetTable/Update",
            new { Tables = new[] { new { TargetDataContainerId = result } } });
        // The response is an array holding one Guid job id.
        var id = JArray.Parse(await response.Content.ReadAsStringAsync()).Single().ToObject<Guid>();
        // Status is polled by the report id, not the result container id.
        var status = await WaitAsync(admin, $"/api/Report/Transformation/GetSimpleReportTransformationTargetTableUpdateStatus/{reportId}");
        Assert.Equal(id, (Guid)status["Id"]);
        Assert.Equal((int)TransformationUpdateStatus.Succeeded, (int)status["Status"]);
        Assert.Equal(["r0:0", "r1:1", "r2:2"], await RowsAsync(app, result));
        // RowCount 3 counts the three rows written to the result.
        Assert.Equal(3, (int)(await GetAsync(admin, $"/api/Report/Transformation/SimpleReportTransformationLogs/{result}")).Single()["RowCount"]);
    }

    [Fact]
    public async Task CancelOfQueuedUpdateLeavesTargetUntouched()
    {
        using var app = new AppFactory();
        var (_, target, _, _) = await SetUpAsync(app, DataContainerType.DataContainer);
        // Stops the hosted update worker, so a posted request stays queued instead of running.
        await app.Services.GetServices<IHostedService>().OfType<TransformationUpdateWorker>().Single().StopAsync(default);
        var admin = app.As("admin");

        await admin.PostAsJsonAsync(Api + "TransformationTargetTable/Update", new { TargetDataContainerIds = new[] { target } });
        // Queued is read directly, because WaitAsync would keep polling until it times out while
        // nothing runs the job.
        Assert.Equal((int)TransformationUpdateStatus.Queued, (int)(await GetAsync(admin, $"{Api}GetTransformationTargetTableUpdateStatus/{target}"))["Status"]);
        (await admin.PostAsync($"{Api}TransformationTargetTable/Cancel/{target}", null)).EnsureSuccessStatusCode();

        // After cancelling, the status is Cancelled and the target still holds only its seeded row
        // old:9.
        Assert.Equal((int)TransformationUpdateStatus.Cancelled, (int)(await GetAsync(admin, $"{Api}GetTransformationTargetTableUpdateStatus/{target}"))["Status"]);
        Assert.Equal(["old:9"], await RowsAsync(app, target));
    }
}
