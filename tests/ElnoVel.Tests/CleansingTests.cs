/*
 * Exercises the data cleansing and saved view endpoints under /api/SourceData over HTTP, mostly as
 * "admin". Each test builds its own container table with rows a 5, b -3 and c -7, named per test
 * so the tests can share one fixture. RunAsync sets up a cleansing whose check [Amount] >= 0 fails
 * for b and c, with two rules, and runs it once. Later tests read the recorded errors, choose a
 * rule's proposal and read the stored Amount back through the row service.
 */
using System.Net;
using System.Net.Http.Json;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElnoVel.Tests;

public class CleansingTests : IClassFixture<AppFactory>
{
    private const string Api = "/api/SourceData/";
    private readonly AppFactory _app;
    private readonly HttpClient _admin;

    public CleansingTests(AppFactory app)
    {
        _app = app;
        _admin = app.As("admin");
    }

    /// <summary>
    /// An empty body gives null instead of a parse error, so endpoints that answer with no content
    /// can be awaited just for their success status.
    /// </summary>
    private async Task<JToken> GetAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(Api + url);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    /// <summary>
    /// Posts as admin, throws on any non-success status and reads the new entity's id from the JSON
    /// body.
    /// </summary>
    private async Task<int> PostAsync(string url, object body) =>
        await (await _admin.PostAsJsonAsync(Api + url, body)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<int>();

    /// <summary>
    /// Only a container with the DataCleansing operation accepts cleansings; without it the list
    /// request answers 400, as the first test checks.
    /// </summary>
    private async Task<int> ContainerAsync(string table, bool cleansing = true)
    {
        var definition = AppFactory.SampleDefinition(table);
        if (cleansing)
            definition.Operations.Add(DataContainerOperation.DataCleansing);
        return await _app.CreateContainerAsync(definition, AppFactory.Row("a", 5), AppFactory.Row("b", -3), AppFactory.Row("c", -7));
    }

    /// <summary>A cleansing of Amount >= 0 with rules "0" and "ABS([Amount])", run once; answers its id.</summary>
    private async Task<int> RunAsync(string table)
    {
        var id = await PostAsync("DataCleansing", new { DataContainerId = await ContainerAsync(table), Name = "Amounts" });
        await PostAsync("DataCleansingProperty", new
        {
            DataCleansingId = id, ColumnName = "amount", Check = "[Amount] >= 0",
            Rules = new[] { new { Name = "Zero", Expression = "0" }, new { Name = "Abs", Expression = "ABS([Amount])" } }
        });
        // The run is started by a GET; the helper asserts success and the body is ignored.
        await GetAsync(_admin, $"DataCleansingExecutions/{id}/CleanData");
        return id;
    }

    /// <summary>
    /// Reads the value straight from the table by its key column, outside the API, so tests see
    /// what selecting or clearing a rule wrote. rows[0] expects the name to exist.
    /// </summary>
    private async Task<object> AmountAsync(string table, string name)
    {
        using var scope = _app.Services.CreateScope();
        var rows = await scope.ServiceProvider.GetRequiredService<ISourceDataService>()
            .QueryAsync($"SELECT [Amount] FROM [{table}] WHERE [Name] = @n", new Dictionary<string, object> { ["n"] = name });
        return rows[0]["Amount"];
    }

    [Fact]
    public async Task CleansingsAreKeptPerContainerWithTheOperation()
    {
        var plain = await ContainerAsync("cl_plain", false);
        var containerId = await ContainerAsync("cl_crud");
        // The container without the operation gives 400, and the non-admin "user" gets 403 even on
        // an eligible container.
        Assert.Equal(HttpStatusCode.BadRequest, (await _admin.GetAsync(Api + $"DataCleansings/{plain}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _app.As("user").GetAsync(Api + $"DataCleansings/{containerId}")).StatusCode);

        var id = await PostAsync("DataCleansing", new { DataContainerId = containerId, Name = "First" });
        (await _admin.PutAsJsonAsync(Api + "DataCleansing", new { Id = id, Name = "Renamed" })).EnsureSuccessStatusCode();
        var propertyId = await PostAsync("DataCleansingProperty", new
            { DataCleansingId = id, ColumnName = "Name", Check = "[Name] <> ''", Rules = new[] { new { Name = "Keep", Expression = "[Name]" } } });
        // The definition GET nests Properties and, within each, its Rules.
        Assert.Equal("Keep", (string)(await GetAsync(_admin, $"DataCleansing/{id}"))["Properties"][0]["Rules"][0]["Name"]);
        (await _admin.PutAsJsonAsync(Api + "DataCleansingProperty", new
        {
            Id = propertyId, ColumnName = "Amount", Check = "[Amount] > 0",
            Rules = new[] { new { Name = "One", Expression = "1" }, new { Name = "Two", Expression = "2" } }
        })).EnsureSuccessStatusCode();

        // The PUT replaced the property's column and check and its whole rule list, so only the
        // new rules "1" and "2" remain, in order.
        var list = await GetAsync(_admin, $"DataCleansings/{containerId}");
        Assert.Equal("Renamed", (string)list[0]["Name"]);
        var property = list[0]["Properties"][0];
        Assert.Equal(("Amount", "[Amount] > 0"), ((string)property["ColumnName"], (string)property["Check"]));
        Assert.Equal(new[] { "1", "2" }, property["Rules"].Select(r => (string)r["Expression"]));
        // Only containers with the DataCleansing operation appear among the enabled containers.
        var enabled = await GetAsync(_admin, "DataCleansing/GetAllEnabledSourceDataContainer");
        Assert.Contains(enabled, d => (int)d["Id"] == containerId);
        Assert.DoesNotContain(enabled, d => (int)d["Id"] == plain);

        (await _admin.DeleteAsync(Api + $"DataCleansing/{id}")).EnsureSuccessStatusCode();
        // Deleting the cleansing also removes it from its container's list.
        Assert.Empty(await GetAsync(_admin, $"DataCleansings/{containerId}"));
    }

    [Fact]
    public async Task RunRecordsFailingRowsWithEachRulesProposalAndErrorsPage()
    {
        var id = await RunAsync("cl_run");
        var executions = await GetAsync(_admin, $"DataCleansingExecutions/{id}");
        // b (-3) and c (-7) fail [Amount] >= 0 and a (5) passes, so the single execution counts 2
        // errors.
        Assert.Equal(2, (int)Assert.Single(executions)["ErrorCount"]);
        var execution = await GetAsync(_admin, $"DataCleansingExecution/{executions[0]["Id"]}");
        Assert.Equal((0, 2), ((int)execution["Mode"], (int)execution["ErrorCount"]));

        var errors = await GetAsync(_admin, $"DataCleansingErrors/{id}");
        // Each error carries one proposal per rule, in rule order: Zero gives 0 and Abs gives
        // ABS(-3) = 3, so b reads "-3:0,3" and c reads "-7:0,7".
        Assert.Equal(new[] { "-3:0,3", "-7:0,7" }, errors.Select(e => e["OriginalValue"] + ":" + string.Join(",", e["Proposals"].Select(p => p["Value"]))));
        // Sorting by RowId descending and taking one row leaves only the last failing row, c with
        // -7.
        var page = await GetAsync(_admin, $"DataCleansingErrors/{id}?loadOptions=" + Uri.EscapeDataString("{\"Sort\":[{\"Selector\":\"RowId\",\"Desc\":true}],\"Take\":1}"));
        Assert.Equal("-7", (string)Assert.Single(page)["OriginalValue"]);
        // Both filters must select only c: a plain equality on OriginalValue, and the RowId of c
        // joined by "or" to a negated RowId > 0, which adds no rows here.
        foreach (var filter in new[] { "[\"OriginalValue\",\"=\",\"-7\"]", $"[[\"RowId\",\"=\",{page[0]["RowId"]}],\"or\",[\"!\",[\"RowId\",\">\",0]]]" })
            Assert.Equal("-7", (string)Assert.Single(await GetAsync(_admin, $"DataCleansingErrors/{id}?loadOptions=" + Uri.EscapeDataString($"{{\"Filter\":{filter}}}")))["OriginalValue"]);
    }

    [Fact]
    public async Task ChoosingARuleWritesItsProposalAndClearingRestoresTheOriginal()
    {
        var id = await RunAsync("cl_choice");
        // The first error is b (-3); Proposals[1] is the Abs rule, in the order RunAsync gave the
        // rules.
        var error = (await GetAsync(_admin, $"DataCleansingErrors/{id}"))[0];
        var absRule = (int)error["Proposals"][1]["RuleId"];
        // Route segments are the cleansing id, the error id and the rule id.
        var path = $"{id}/{error["Id"]}/{absRule}";

        // Selecting writes the Abs proposal 3 into b's Amount and records the rule as
        // SelectedRuleId; clearing writes the original -3 back.
        await GetAsync(_admin, "DataCleansingExecutions/SelectRuleAsResult/" + path);
        Assert.Equal(3L, await AmountAsync("cl_choice", "b"));
        Assert.Equal(absRule, (int)(await GetAsync(_admin, $"DataCleansingErrors/{id}"))[0]["SelectedRuleId"]);
        await GetAsync(_admin, "DataCleansingExecutions/ClearSelectedRuleAsResult/" + path);
        Assert.Equal(-3L, await AmountAsync("cl_choice", "b"));

        // The two-segment form names the row by RowId plus the rule and has the same effect on the
        // stored value.
        await GetAsync(_admin, $"DataCleansingExecutions/SelectRuleAsResult/{error["RowId"]}/{absRule}");
        Assert.Equal(3L, await AmountAsync("cl_choice", "b"));
        await GetAsync(_admin, $"DataCleansingExecutions/ClearSelectedRuleAsResult/{error["RowId"]}/{absRule}");
        Assert.Equal(-3L, await AmountAsync("cl_choice", "b"));
    }

    [Fact]
    public async Task SavedViewsBelongToTheirUser()
    {
        // Both users save a view with ViewType 0 for container 7, yet each one sees only their
        // own.
        var user = _app.As("user");
        (await _admin.PostAsJsonAsync(Api + "SavedView", new { ViewType = 0, DataContainerId = 7, Name = "Mine", State = "{}" })).EnsureSuccessStatusCode();
        (await user.PostAsJsonAsync(Api + "SavedView", new { ViewType = 0, DataContainerId = 7, Name = "Theirs", State = "{}" })).EnsureSuccessStatusCode();
        // Saved views come back with camel-case names (id, name, state), unlike the PascalCase
        // cleansing responses.
        var mine = Assert.Single(await GetAsync(_admin, "SavedViews/0/7"));
        Assert.Empty(await GetAsync(_admin, "SavedViews/1/7"));

        (await user.PutAsJsonAsync(Api + "SavedView", new { Id = (int)mine["id"], Name = "Stolen", State = "{}" })).EnsureSuccessStatusCode();
        (await user.DeleteAsync(Api + $"SavedView/{mine["id"]}")).EnsureSuccessStatusCode();
        // The other user's update and delete both answer success, yet admin's view keeps its name.
        Assert.Equal("Mine", (string)Assert.Single(await GetAsync(_admin, "SavedViews/0/7"))["name"]);

        (await _admin.PutAsJsonAsync(Api + "SavedView", new { Id = (int)mine["id"], Name = "Wide", State = "{\"a\":1}" })).EnsureSuccessStatusCode();
        // The owner's update replaces both the name and the state.
        Assert.Equal("{\"a\":1}", (string)Assert.Single(await GetAsync(_admin, "SavedViews/0/7"))["state"]);
        (await _admin.DeleteAsync(Api + $"SavedView/{mine["id"]}")).EnsureSuccessStatusCode();
        Assert.Empty(await GetAsync(_admin, "SavedViews/0/7"));
        // Admin's delete leaves the other user's view in place.
        Assert.Equal("Theirs", (string)Assert.Single(await GetAsync(user, "SavedViews/0/7"))["name"]);
    }
}
