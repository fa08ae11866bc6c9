using System.Net;
using System.Net.Http.Json;
using ElnoVel.SourceData.Data;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static ElnoVel.Tests.AppFactory;

namespace ElnoVel.Tests;

public class TransformationTests
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Del = HttpMethod.Delete;

    private static async Task<JToken> Call(HttpClient c, HttpMethod method, string url, object body = null, HttpStatusCode status = HttpStatusCode.OK)
    {
        using var response = await c.SendAsync(new(method, "/api/SourceData/" + url) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"{url}: {response.StatusCode} {text}");
        try { return JToken.Parse(text); } catch (JsonReaderException) { return text; }
    }

    private static async Task<int> New(HttpClient c, string name, int? container = null)
    {
        var id = (int)await Call(c, Post, "Transformation", new { Name = name });
        if (container != null)
            await Call(c, Put, $"Transformation/{id}/Step/Source", new { DataContainerId = container });
        return id;
    }

    private static async Task<int> Step(HttpClient c, int t, string type, object body) => (int)await Call(c, Post, $"Transformation/{t}/Step/{type}", body);

    /// <summary>Preview rows as "v|v" per row, joined by ",".</summary>
    private static async Task<string> Rows(HttpClient c, int t, int? step = null) =>
        string.Join(",", (await Call(c, Get, $"Transformation/{t}/PreviewResult/{step}"))["DataTable"]["Rows"].Select(r => string.Join("|", r.Values())));

    private static string[] Names(JToken columns) => columns.Select(c => (string)c["Name"]).ToArray();

    private static object On(string column) => new[] { new { LeftColumn = column, RightColumn = column } };

    /// <summary>Containers ra (a 1, b 2, c 3) and rb (a 10, b 20, d 40), each with Name and Amount.</summary>
    private static async Task<(HttpClient, int, int)> Start(AppFactory app) =>
        (app.As("admin"), await app.CreateContainerAsync(SampleDefinition("ra"), Row("a", 1), Row("b", 2), Row("c", 3)),
            await app.CreateContainerAsync(SampleDefinition("rb"), Row("a", 10), Row("b", 20), Row("d", 40)));

    [Fact]
    public async Task TransformationsAreCreatedRenamedColouredReorderedClonedAndRemoved()
    {
        using var app = new AppFactory();
        var (c, a, _) = await Start(app);
        var first = await New(c, "First", a);
        var second = await New(c, "Second");
        await Call(c, Put, "Transformation", new { TransformationId = first, Name = "Renamed" });
        await Call(c, Put, "Transformation/ModifyBackgroundColor", new { TransformationId = first, BackgroundColor = "#fff" });
        await Call(c, Put, "Transformation/Reorder", new { TransformationIds = new[] { second, first } });
        Assert.True((bool)await Call(c, Get, "Transformation/Exists/renamed"));
        Assert.False((bool)await Call(c, Get, $"Transformation/Exists/Renamed/{first}"));
        var copy = (int)await Call(c, Post, "Transformation/Clone", new { TransformationId = first, Name = "Copy" });
        Assert.Equal(["Second", "Renamed", "Copy"], (await Call(c, Get, "Transformation")).Select(t => (string)t["name"]));
        Assert.Equal(["Copy", "Renamed", "Second"], (await Call(c, Get, "ListTransformations")).Select(t => (string)t["name"]));
        var cloned = await Call(c, Get, $"Transformation/{copy}");
        Assert.Equal("#fff", (string)cloned["backgroundColor"]);
        Assert.Equal("a|1,b|2,c|3", await Rows(c, copy));
        await Call(c, Del, $"Transformation/{second}");
        Assert.Equal(2, (await Call(c, Get, "Transformation")).Count());
    }

    [Fact]
    public async Task GroupsAreNamedOrderedFilledAndRemovedWithoutTheirTransformations()
    {
        using var app = new AppFactory();
        var c = app.As("admin");
        var g1 = (int)await Call(c, Post, "Transformation/Group", new { Name = "G1" });
        var g2 = (int)await Call(c, Post, "Transformation/Group", new { Name = "G2" });
        Assert.True((bool)await Call(c, Get, $"Transformation/Group/Exists/g1/{g2}"));
        Assert.False((bool)await Call(c, Get, $"Transformation/Group/Exists/G1/{g1}"));
        await Call(c, Put, "Transformation/Group", new { GroupId = g1, Name = "Group 1" });
        await Call(c, Put, "Transformation/Group/Reorder", new { GroupIds = new[] { g2, g1 } });
        Assert.Equal(["G2", "Group 1"], (await Call(c, Get, "Transformation/Group")).Select(g => (string)g["Name"]));
        var t1 = await New(c, "T1");
        var t2 = await New(c, "T2");
        await Call(c, Put, $"Transformation/SetGroup/{t1}/{g1}");
        await Call(c, Put, $"Transformation/SetGroup/{t2}/{g1}");
        await Call(c, Put, "Transformation/Group/ReorderInGroup", new { GroupId = g1, TransformationIds = new[] { t2, t1 } });
        Assert.Equal([$"{g1}:1", $"{g1}:0"], (await Call(c, Get, "Transformation")).Select(t => $"{t["groupId"]}:{t["orderInGroup"]}"));
        await Call(c, Del, $"Transformation/Group/{g1}");
        Assert.All(await Call(c, Get, "Transformation"), t => Assert.Equal(JTokenType.Null, t["groupId"].Type));
        Assert.Single(await Call(c, Get, "Transformation/Group"));
    }

    [Fact]
    public async Task StepsAreValidatedKeptInOrderAndTheSourceStaysFirst()
    {
        using var app = new AppFactory();
        var (c, a, _) = await Start(app);
        var t = await New(c, "T");
        Assert.Equal("No source is chosen.", (string)await Call(c, Post, $"Transformation/{t}/Step/FilterRows", new { Expression = "1" }, HttpStatusCode.BadRequest));
        Assert.Equal("Data container 99 does not exist.", (string)await Call(c, Put, $"Transformation/{t}/Step/Source", new { DataContainerId = 99 }, HttpStatusCode.BadRequest));
        await Call(c, Put, $"Transformation/{t}/Step/Source", new { DataContainerId = a });
        var filter = await Step(c, t, "FilterRows", new { Expression = "Amount > 1" });
        var select = await Step(c, t, "SelectColumns", new { Columns = new[] { new { Name = "Name", NewName = "N" } } });
        foreach (var (type, body, error) in new (string, object, string)[]
        {
            ("SelectColumns", new { Columns = new[] { new { Name = "Amount" } } }, "Column 'Amount' does not exist in the step's input."),
            ("FilterRows", new { Expression = "N > 1; DELETE FROM ra" }, "The expression must be one statement, without ';'."),
            ("FilterRows", new { Expression = "Nope > 1" }, "SQLite Error 1: 'no such column: Nope'."),
            ("Merge", new { DataContainerId = a, ColumnPrefix = "B_" }, "The Merge step needs join columns."),
            ("Union", new { DataSourceType = 1, TransformationId = t }, $"Transformation {t} reads its own result through its sources."),
            ("Custom", new { StepDefinitionName = "X" }, "Step definition 'X' does not exist."),
            ("StoreToDataContainer", new { TargetDataContainerId = a, ColumnMappings = new[] { new { SourceColumn = "N", TargetColumn = "Nope" } } }, "Column 'Nope' does not exist in data container 'ra'.")
        })
            Assert.Equal(error, (string)await Call(c, Post, $"Transformation/{t}/Step/{type}", body, HttpStatusCode.BadRequest));
        await Call(c, Put, $"Transformation/{t}/Step/FilterRows", new { StepId = filter, Expression = "Amount > 2" });
        await Call(c, Put, $"Transformation/{t}/Step/FilterRows", new { StepId = select, Expression = "1" }, HttpStatusCode.BadRequest);
        Assert.Equal("{\"Columns\":[{\"Name\":\"Name\",\"NewName\":\"N\"}]}", (string)(await Call(c, Get, $"Transformation/{t}/Step/{select}"))["Settings"]);
        Assert.Equal("c", await Rows(c, t));
        await Call(c, Del, $"Transformation/{t}/Step/{filter}");
        Assert.Equal(["0:0", "1:1"], (await Call(c, Get, $"Transformation/{t}/Step")).Select(s => $"{s["Order"]}:{s["StepType"]}"));
        var source = (int)(await Call(c, Get, $"Transformation/{t}/Step"))[0]["Id"];
        await Call(c, Del, $"Transformation/{t}/Step/{source}", null, HttpStatusCode.InternalServerError);
        var definitions = await Call(c, Get, "Transformation/GetStepDefinitions");
        Assert.Equal(["KeyColumns", "Aggregates"], definitions.Single(d => (string)d["Name"] == "GroupBy")["Parameters"].Values<string>());
        Assert.DoesNotContain(definitions, d => (string)d["Name"] is "Custom" or "SimpleReport" or "Source");
        await Step(c, t, "SimpleReport", new { ReportId = a });
        var refused = await Call(c, Get, $"Transformation/{t}/Result");
        Assert.False((bool)refused["Succeeded"]);
        Assert.Contains("SimpleReport step is obsolete", (string)refused["ErrorMessages"][0]);
    }

    [Fact]
    public async Task EachStepTypeComputesItsRowsAndMergeWithExtractBecomesTableMerge()
    {
        using var app = new AppFactory();
        var (c, a, b) = await Start(app);
        var t1 = await New(c, "T1", a);
        var computed = await Step(c, t1, "ComputedColumn", new { Name = "Double", Type = 1, Expression = "Amount * 2" });
        var filter = await Step(c, t1, "FilterRows", new { Expression = "Amount >= 2" });
        await Step(c, t1, "SelectColumns", new { Columns = new[] { new { Name = "Double", NewName = "D" }, new { Name = "Name", NewName = (string)null } } });
        Assert.Equal("a|1|2,b|2|4,c|3|6", await Rows(c, t1, computed));
        Assert.Equal("b|2|4,c|3|6", await Rows(c, t1, filter));
        Assert.Equal("4|b,6|c", await Rows(c, t1));
        Assert.Equal("[{\"D\":4,\"Name\":\"b\"}]", (await Call(c, Get, $"Transformation/{t1}/PreviewResult?rowCountLimit=1"))["DataTable"]["Rows"].ToString(Formatting.None));

        var t2 = await New(c, "T2", a);
        await Step(c, t2, "SelectColumns", new { Columns = new[] { new { Name = "Name", NewName = "" }, new { Name = "Amount", NewName = "Qty" } } });
        var merge = await Step(c, t2, "Merge", new { DataContainerId = b, JoinColumns = On("Name"), JoinType = 1, ColumnPrefix = "B_" });
        Assert.Equal("a|1|a|10,b|2|b|20,c|3||", await Rows(c, t2, merge));
        await Call(c, Put, $"Transformation/{t2}/Step/Merge", new { StepId = merge, DataContainerId = b, JoinColumns = On("Name"), JoinType = 3, ColumnPrefix = "B_" });
        Assert.Equal("a|1|a|10,b|2|b|20,c|3||,||d|40", await Rows(c, t2, merge));
        await Step(c, t2, "ExtractColumns", new { ColumnPrefix = "B_", Columns = new[] { "Amount" } });
        Assert.Equal("a|1|10,b|2|20,c|3|,||40", await Rows(c, t2));

        var t3 = await New(c, "T3", a);
        await Step(c, t3, "Union", new { DataContainerId = b });
        await Step(c, t3, "GroupBy", new { KeyColumns = new[] { "Name" }, Aggregates = new[] { new { Column = "Amount", Function = 0, NewName = "Total" }, new { Column = "Amount", Function = 1, NewName = "N" } } });
        Assert.Equal("a|11|2,b|22|2,c|3|1,d|40|1", await Rows(c, t3));

        var t4 = await New(c, "T4", b);
        await Step(c, t4, "TableMerge", new { DataSourceType = 1, TransformationId = t1, JoinColumns = On("Name"), ColumnPrefix = "T_", Columns = new[] { "D" } });
        Assert.Equal("b|20|4", await Rows(c, t4));
        await Step(c, t4, "RawSql", new { Sql = "SELECT Name, Amount * 10 AS X FROM [rb] WHERE Amount > 15 -- a comment" });
        Assert.Equal("b|200,d|400", await Rows(c, t4));

        var dryRun = await Call(c, Get, "Transformation/TableMergeMigrationResult");
        Assert.Equal([0, 1, 0, 0], dryRun.Select(r => (int)r["ConvertedStepCount"]));
        var converted = await Call(c, Get, $"Transformation/ConvertMergeAndExtractColumnsStepsToTableMergeSteps/{t2}");
        Assert.True((bool)converted["Succeeded"]);
        Assert.Equal([0, 1, 4], (await Call(c, Get, $"Transformation/{t2}/Step")).Select(s => (int)s["StepType"]));
        Assert.Equal("a|1|10,b|2|20,c|3|,||40", await Rows(c, t2));
        Assert.Empty(await Call(c, Get, "Transformation/ValidateTableMergeTransformations"));
        using (var scope = app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISourceDataService>().ExecuteAsync("DROP TABLE [rb]");
        Assert.Equal([t2, t4], (await Call(c, Get, "Transformation/ValidateTableMergeTransformations")).Select(r => (int)r["TransformationId"]));
    }

    [Fact]
    public async Task TableDefinitionsFilterListsAndExpressionChecksReadTheColumnsAtTheStep()
    {
        using var app = new AppFactory();
        var (c, a, b) = await Start(app);
        var t = await New(c, "T", a);
        var computed = await Step(c, t, "ComputedColumn", new { Name = "Half", Type = 2, Expression = "Amount / 2.0" });
        await Step(c, t, "GroupBy", new { KeyColumns = new[] { "Name" }, Aggregates = new[] { new { Column = "Half", Function = 1, NewName = "" }, new { Column = "Amount", Function = 4, NewName = "Av" } } });
        string Typed(JToken d) => string.Join(",", d["Columns"].Select(col => $"{col["Name"]}:{col["Type"]}"));
        Assert.Equal("Name:0,CountHalf:1,Av:2", Typed(await Call(c, Get, $"Transformation/{t}/DataTableDefinition")));
        Assert.Equal("Name:0,Amount:1,Half:2", Typed(await Call(c, Get, $"Transformation/{t}/DataTableDefinitionForStep/{computed}")));
        Assert.Equal("Name:0,Amount:1", Typed(await Call(c, Get, $"Transformation/{t}/DataTableDefinitionBeforeStep/{computed}")));
        Assert.Equal("Name:0,Amount:1", Typed(await Call(c, Get, $"Transformation/{t}/DataTableDefinitionForMergeSecondDataSource/0?dataSourceDataContainerId={b}")));
        Assert.Equal(["0.5", "1", "1.5"], (await Call(c, Get, $"Transformation/{t}/Step/{computed}/FilterList/false/Half")).Values<string>());
        Assert.Equal(["1", "2", "3"], (await Call(c, Get, $"Transformation/{t}/Step/{computed}/FilterList/true/Amount")).Values<string>());

        var valid = await Call(c, Post, "Transformation/ValidateFilterRowsExpression", new { TransformationId = t, StepId = computed, Expression = "Amount > 1" });
        Assert.True((bool)valid["IsValid"]);
        var unknown = await Call(c, Post, "Transformation/ValidateFilterRowsExpression", new { TransformationId = t, StepId = computed, Expression = "Half > 1" });
        Assert.Equal("SQLite Error 1: 'no such column: Half'.", (string)unknown["ErrorMessage"]);
        var broken = await Call(c, Post, "Transformation/ValidateComputedColumnExpression", new { TransformationId = t, Expression = "Av +" });
        Assert.Contains("syntax error", (string)broken["ErrorMessage"]);
        Assert.Equal("Name:0,Amount:1", Typed(await Call(c, Post, $"Transformation/{t}/Step/RawSql/CheckRawSql", new { Expression = "SELECT Name, Amount FROM [rb];" })));
        Assert.Equal("SQLite Error 1: 'no such table: nowhere'.", (string)await Call(c, Post, $"Transformation/{t}/Step/RawSql/CheckRawSql", new { Expression = "SELECT x FROM nowhere" }, HttpStatusCode.BadRequest));
    }
}
