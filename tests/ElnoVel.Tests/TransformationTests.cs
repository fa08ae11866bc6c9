/*
 * Integration tests for the Transformation API. xUnit builds a new instance for each test, so
 * every test gets a fresh AppFactory with two sample containers, ra and rb, which are disposed
 * afterwards. Call sends each request to the transformation route as admin and asserts the
 * expected status. It returns parsed JSON, or the raw text when the body is not JSON. New, Step
 * and Rows build on Call to create transformations, add steps and flatten a preview into
 * comparable strings. The tests cover naming, ordering, cloning, groups, step validation, the rows
 * each step type yields, merge migration and column definitions.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static ElnoVel.Tests.AppFactory;

namespace ElnoVel.Tests;

public class TransformationTests : IDisposable
{
    /// <summary>
    /// Short aliases so that each Call line starts with its HTTP verb.
    /// </summary>
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Del = HttpMethod.Delete;
    private readonly AppFactory _app = new();
    private readonly HttpClient _c;
    /// <summary>
    /// Ids of the ra and rb containers, used as sources, merge partners and targets.
    /// </summary>
    private readonly int a, b;

    /// <summary>Containers ra (a 1, b 2, c 3) and rb (a 10, b 20, d 40) of Name and Amount.</summary>
    public TransformationTests()
    {
        _c = _app.As("admin");
        // Constructors cannot await, so the container creation blocks on Result.
        a = _app.CreateContainerAsync(SampleDefinition("ra"), Row("a", 1), Row("b", 2), Row("c", 3)).Result;
        b = _app.CreateContainerAsync(SampleDefinition("rb"), Row("a", 10), Row("b", 20), Row("d", 40)).Result;
    }

    public void Dispose() => _app.Dispose();

    private async Task<JToken> Call(HttpMethod method, string url, object body = null, HttpStatusCode status = HttpStatusCode.OK)
    {
        // Paths are relative to the Transformation route. Some tests use "../" to reach a sibling
        // route. A null body sends no content.
        using var response = await _c.SendAsync(new(method, "/api/SourceData/Transformation/" + url) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        // The failure message carries the url, the actual status and the body, so a wrong status
        // shows the server's reason.
        Assert.True(status == response.StatusCode, $"{url}: {response.StatusCode} {text}");
        // Plain-text bodies, such as error messages, come back as a string JToken instead of
        // failing to parse.
        try { return JToken.Parse(text); } catch (JsonReaderException) { return text; }
    }

    private async Task<int> New(string name, int? container = null)
    {
        // The create call returns the new transformation's id.
        var id = (int)await Call(Post, "", new { Name = name });
        // The source step is set only when a container is given. Without it, steps other than the
        // source are refused.
        if (container != null)
            await Call(Put, $"{id}/Step/Source", new { DataContainerId = container });
        return id;
    }

    /// <summary>
    /// Posts a step of the given type and returns its new step id.
    /// </summary>
    private async Task<int> Step(int t, string type, object body) => (int)await Call(Post, $"{t}/Step/{type}", body);

    // "v|v,v|v"
    private async Task<string> Rows(int t, int? step = null, string query = "") =>
        string.Join(",", (await Call(Get, $"{t}/PreviewResult/{step}{query}"))["DataTable"]["Rows"].Select(r => string.Join("|", r.Values())));

    /// <summary>
    /// One join pair that uses the same column name on both sides.
    /// </summary>
    private static object On(string column) => new[] { new { LeftColumn = column, RightColumn = column } };

    [Fact]
    public async Task TransformationsAreCreatedRenamedColouredReorderedClonedAndRemoved()
    {
        var (first, second) = (await New("First", a), await New("Second"));
        await Call(Put, "", new { TransformationId = first, Name = "Renamed" });
        await Call(Put, "ModifyBackgroundColor", new { TransformationId = first, BackgroundColor = "#fff" });
        await Call(Put, "Reorder", new { TransformationIds = new[] { second, first } });
        // The checks format as "True False": another name check ignores case, while passing the
        // transformation's own id excludes it.
        Assert.Equal("True False", $"{await Call(Get, "Exists/renamed")} {await Call(Get, $"Exists/Renamed/{first}")}");
        var copy = (int)await Call(Post, "Clone", new { TransformationId = first, Name = "Copy" });
        // The plain list follows the stored order. The reorder put Second first, and the clone was
        // added last.
        Assert.Equal(["Second", "Renamed", "Copy"], (await Call(Get, "")).Select(t => (string)t["name"]));
        // The sibling ListTransformations route sorts by name instead.
        Assert.Equal(["Copy", "Renamed", "Second"], (await Call(Get, "../ListTransformations")).Select(t => (string)t["name"]));
        // The clone keeps the background colour and, as its preview shows, the source step too.
        Assert.Equal("#fff", (await Call(Get, $"{copy}"))["backgroundColor"]);
        Assert.Equal("a|1,b|2,c|3", await Rows(copy));
        await Call(Del, $"{second}");
        // Three existed and Second was deleted, leaving two.
        Assert.Equal(2, (await Call(Get, "")).Count());
    }

    [Fact]
    public async Task GroupsAreNamedOrderedFilledAndRemovedWithoutTheirTransformations()
    {
        var (g1, g2) = ((int)await Call(Post, "Group", new { Name = "G1" }), (int)await Call(Post, "Group", new { Name = "G2" }));
        // Excluding g2 still finds "g1" despite the case, while excluding g1 itself gives False.
        Assert.Equal("True False", $"{await Call(Get, $"Group/Exists/g1/{g2}")} {await Call(Get, $"Group/Exists/G1/{g1}")}");
        await Call(Put, "Group", new { GroupId = g1, Name = "Group 1" });
        await Call(Put, "Group/Reorder", new { GroupIds = new[] { g2, g1 } });
        Assert.Equal(["G2", "Group 1"], (await Call(Get, "Group")).Select(g => (string)g["Name"]));
        var (t1, t2) = (await New("T1"), await New("T2"));
        foreach (var t in new[] { t1, t2 })
            await Call(Put, $"SetGroup/{t}/{g1}");
        await Call(Put, "Group/ReorderInGroup", new { GroupId = g1, TransformationIds = new[] { t2, t1 } });
        // The list stays in creation order (t1, t2), but ReorderInGroup gave t2 position 0 and t1
        // position 1.
        Assert.Equal([$"{g1}:1", $"{g1}:0"], (await Call(Get, "")).Select(t => $"{t["groupId"]}:{t["orderInGroup"]}"));
        await Call(Del, $"Group/{g1}");
        // Deleting the group keeps both transformations, with an empty groupId and an order of 0.
        Assert.Equal([":0", ":0"], (await Call(Get, "")).Select(t => $"{t["groupId"]}:{t["orderInGroup"]}"));
    }

    [Fact]
    public async Task CustomStepRunsAsTheStepDefinitionItNames()
    {
        var t = await New("Custom", a);
        // A Custom step runs the FilterRows definition with its parameters: Amount >= 2 keeps b
        // and c.
        var step = await Step(t, "Custom", new { StepDefinitionName = "FilterRows", Parameters = new { Expression = "Amount >= 2" } });
        Assert.Equal("b|2,c|3", await Rows(t));
        // Updating by StepId changes the expression in place, and only c is left.
        await Call(Put, $"{t}/Step/Custom", new { StepId = step, StepDefinitionName = "FilterRows", Parameters = new { Expression = "Amount >= 3" } });
        Assert.Equal("c|3", await Rows(t));
    }

    [Fact]
    public async Task StepsAreValidatedKeptInOrderAndTheSourceStaysFirst()
    {
        var t = await New("T");
        // Before a source is chosen, other steps are refused with a plain-text 400.
        Assert.Equal("No source is chosen.", (string)await Call(Post, $"{t}/Step/FilterRows", new { Expression = "1" }, HttpStatusCode.BadRequest));
        // An unknown container id is refused as a source.
        await Call(Put, $"{t}/Step/Source", new { DataContainerId = 99 }, HttpStatusCode.BadRequest);
        await Call(Put, $"{t}/Step/Source", new { DataContainerId = a });
        var filter = await Step(t, "FilterRows", new { Expression = "Amount > 1" });
        var select = await Step(t, "SelectColumns", new { Columns = new[] { new { Name = "Name", NewName = "N" } } });
        // Each case is checked against the columns after the select step, where only N exists.
        // Other cases cover multiple statements, a union with its own result, an unknown custom
        // definition, and custom parameters given as JSON text that does not fit the definition.
        foreach (var (type, body, error) in new (string, object, string)[]
        {
            ("SelectColumns", new { Columns = new[] { new { Name = "Amount" } } }, "Column 'Amount' does not exist"),
            ("FilterRows", new { Expression = "N > 1; DELETE FROM ra" }, "one statement"),
            ("FilterRows", new { Expression = "Nope > 1" }, "no such column: Nope"),
            ("Union", new { DataSourceType = 1, TransformationId = t }, "reads its own result"),
            ("Custom", new { StepDefinitionName = "X" }, "definition 'X' does not"),
            ("Custom", new { StepDefinitionName = "SelectColumns", Parameters = new { Columns = "[{\"Name\":\"Amount\"}]" } }, "Column 'Amount' does not exist"),
            ("Custom", new { StepDefinitionName = "SelectColumns", Parameters = new { Columns = "Amount" } }, "'SelectColumns' are not valid"),
            ("StoreToDataContainer", new { TargetDataContainerId = a, ColumnMappings = new[] { new { SourceColumn = "N", TargetColumn = "Nope" } } }, "'Nope' does not exist")
        })
            Assert.Contains(error, (string)await Call(Post, $"{t}/Step/{type}", body, HttpStatusCode.BadRequest));
        await Call(Put, $"{t}/Step/FilterRows", new { StepId = filter, Expression = "Amount > 2" });
        // A step cannot be updated through the endpoint of a different step type.
        await Call(Put, $"{t}/Step/FilterRows", new { StepId = select, Expression = "1" }, HttpStatusCode.BadRequest);
        // Step settings are stored as the JSON text of the parameters.
        Assert.Equal("{\"Columns\":[{\"Name\":\"Name\",\"NewName\":\"N\"}]}", (string)(await Call(Get, $"{t}/Step/{select}"))["Settings"]);
        // The filter is now Amount > 2, which leaves c, and the select leaves only the renamed N
        // column.
        Assert.Equal("c", await Rows(t));
        await Call(Del, $"{t}/Step/{filter}");
        // After the filter is removed, the orders close the gap: the source is at 0 and the select
        // at 1.
        Assert.Equal(["0:0", "1:1"], (await Call(Get, $"{t}/Step")).Select(s => $"{s["Order"]}:{s["StepType"]}"));
        // Deleting the source step, which is first, fails with 500.
        await Call(Del, $"{t}/Step/{(await Call(Get, $"{t}/Step"))[0]["Id"]}", null, HttpStatusCode.InternalServerError);
        var definitions = (JObject)await Call(Get, "GetStepDefinitions");
        Assert.Equal(["KeyColumns", "Aggregates"], definitions["GroupBy"].Values<string>());
        // Ten step definitions are listed, each with its parameter names.
        Assert.Equal(10, definitions.Count);
        // A SimpleReport step is still accepted, but running the result fails with an obsolete
        // message.
        await Step(t, "SimpleReport", new { ReportId = a });
        var refused = await Call(Get, $"{t}/Result");
        Assert.StartsWith("False The SimpleReport step is obsolete", $"{refused["Succeeded"]} {refused["ErrorMessages"][0]}");
    }

    [Fact]
    public async Task EachStepTypeComputesItsRowsAndMergeWithExtractBecomesTableMerge()
    {
        var t1 = await New("T1", a);
        var computed = await Step(t1, "ComputedColumn", new { Name = "Double", Type = 1, Expression = "Amount * 2" });
        var filter = await Step(t1, "FilterRows", new { Expression = "Amount >= 2" });
        await Step(t1, "SelectColumns", new { Columns = new[] { new { Name = "Double", NewName = "D" }, new { Name = "Name", NewName = "" } } });
        // Previewing at a step shows the rows as they are after that step: Double is Amount
        // doubled.
        Assert.Equal("a|1|2,b|2|4,c|3|6", await Rows(t1, computed));
        Assert.Equal("b|2|4,c|3|6", await Rows(t1, filter));
        // The select puts D first and keeps Name under its own name, since NewName is empty.
        Assert.Equal("4|b,6|c", await Rows(t1));
        // The row limit cuts the preview to its first row.
        Assert.Equal("4|b", await Rows(t1, null, "?rowCountLimit=1"));

        var t2 = await New("T2", a);
        await Step(t2, "SelectColumns", new { Columns = new[] { new { Name = "Name", NewName = "" }, new { Name = "Amount", NewName = "Qty" } } });
        // Columns from rb get the B_ prefix. Rows missing on one side leave its columns empty: c
        // has no match in rb, and d has none in ra.
        var merge = await Step(t2, "Merge", new { DataContainerId = b, JoinColumns = On("Name"), JoinType = 3, ColumnPrefix = "B_" }); // full join
        Assert.Equal("a|1|a|10,b|2|b|20,c|3||,||d|40", await Rows(t2, merge));
        await Step(t2, "ExtractColumns", new { ColumnPrefix = "B_", Columns = new[] { "Amount" } });
        // Only B_Amount is kept from the prefixed columns, ending up as the third column.
        Assert.Equal("a|1|10,b|2|20,c|3|,||40", await Rows(t2));

        var t3 = await New("T3", a);
        await Step(t3, "Union", new { DataContainerId = b });
        await Step(t3, "GroupBy", new { KeyColumns = new[] { "Name" }, Aggregates = new[] { new { Column = "Amount", Function = 0, NewName = "Total" }, new { Column = "Amount", Function = 1, NewName = "N" } } });
        // The union stacks rb under ra. Function 0 sums (a: 1 + 10 = 11) and function 1 counts (a
        // appears twice).
        Assert.Equal("a|11|2,b|22|2,c|3|1,d|40|1", await Rows(t3));

        var t4 = await New("T4", b);
        // The merge reads t1's result (D, Name: 4|b and 6|c). Joined to rb on Name, only b
        // matches, which adds its D of 4.
        await Step(t4, "TableMerge", new { DataSourceType = 1, TransformationId = t1, JoinColumns = On("Name"), ColumnPrefix = "T_", Columns = new[] { "D" } });
        Assert.Equal("b|20|4", await Rows(t4));
        // Raw SQL replaces the output with its own query over [rb]. A trailing line comment is
        // accepted.
        await Step(t4, "RawSql", new { Sql = "SELECT Name, Amount * 10 AS X FROM [rb] WHERE Amount > 15 -- a comment" });
        Assert.Equal("b|200,d|400", await Rows(t4));

        // One entry per transformation, t1 to t4. Only t2 has a merge with an extract step to
        // convert.
        Assert.Equal([0, 1, 0, 0], (await Call(Get, "TableMergeMigrationResult")).Select(r => (int)r["ConvertedStepCount"]));
        Assert.True((bool)(await Call(Get, $"ConvertMergeAndExtractColumnsStepsToTableMergeSteps/{t2}"))["Succeeded"]);
        // The merge and the extract became one step, and the preview rows stay the same.
        Assert.Equal([0, 1, 4], (await Call(Get, $"{t2}/Step")).Select(s => (int)s["StepType"]));
        Assert.Equal("a|1|10,b|2|20,c|3|,||40", await Rows(t2));
        Assert.Empty(await Call(Get, "ValidateTableMergeTransformations"));
        await Call(Del, $"{t1}");
        // Once t1 is deleted, t4's table merge points at a missing transformation and is reported.
        Assert.Equal($"{t4} Transformation {t1} does not exist.", string.Join(";", (await Call(Get, "ValidateTableMergeTransformations")).Select(r => $"{r["TransformationId"]} {r["ErrorMessages"][0]}")));
    }

    [Fact]
    public async Task TableDefinitionsFilterListsAndExpressionChecksReadTheColumnsAtTheStep()
    {
        var t = await New("T", a);
        // Type 2 gives Half a non-integer column type.
        var computed = await Step(t, "ComputedColumn", new { Name = "Half", Type = 2, Expression = "Amount / 2.0" });
        await Step(t, "GroupBy", new { KeyColumns = new[] { "Name" }, Aggregates = new[] { new { Column = "Half", Function = 1, NewName = "" }, new { Column = "Amount", Function = 4, NewName = "Av" } } });
        string Typed(JToken d) => string.Join(",", d["Columns"].Select(col => $"{col["Name"]}:{col["Type"]}"));
        // An empty NewName yields the function name plus the column, here CountHalf. The average
        // Av gets type 2.
        Assert.Equal("Name:0,CountHalf:1,Av:2", Typed(await Call(Get, $"{t}/DataTableDefinition")));
        // The definition for a step includes the column that step adds, while the definition
        // before it does not.
        Assert.Equal("Name:0,Amount:1,Half:2", Typed(await Call(Get, $"{t}/DataTableDefinitionForStep/{computed}")));
        Assert.Equal("Name:0,Amount:1", Typed(await Call(Get, $"{t}/DataTableDefinitionBeforeStep/{computed}")));
        // With the container id given, the second data source's columns are those of rb.
        Assert.Equal("Name:0,Amount:1", Typed(await Call(Get, $"{t}/DataTableDefinitionForMergeSecondDataSource/0?dataSourceDataContainerId={b}")));
        // The distinct values at the step come back as strings: 0.5, 1 and 1.5 for Half.
        Assert.Equal(["0.5", "1", "1.5"], (await Call(Get, $"{t}/Step/{computed}/FilterList/false/Half")).Values<string>());
        Assert.Equal(["1", "2", "3"], (await Call(Get, $"{t}/Step/{computed}/FilterList/true/Amount")).Values<string>());

        Task<JToken> Check(string kind, int? step, string expression) => Call(Post, $"Validate{kind}Expression", new { TransformationId = t, StepId = step, Expression = expression });
        Assert.True((bool)(await Check("FilterRows", computed, "Amount > 1"))["IsValid"]);
        // An expression checked at a step sees only the columns before it, so Half is unknown.
        Assert.Contains("no such column: Half", (string)(await Check("FilterRows", computed, "Half > 1"))["ErrorMessage"]);
        Assert.Contains("syntax error", (string)(await Check("ComputedColumn", null, "Av +"))["ErrorMessage"]);
        // CheckRawSql returns the query's column definitions with their types. A trailing
        // semicolon is accepted.
        Assert.Equal("Name:0,Amount:1", Typed(await Call(Post, $"{t}/Step/RawSql/CheckRawSql", new { Expression = "SELECT Name, Amount FROM [rb];" })));
        // An unknown table gives 400, with a message that names it.
        Assert.Contains("no such table: nowhere", (string)await Call(Post, $"{t}/Step/RawSql/CheckRawSql", new { Expression = "SELECT x FROM nowhere" }, HttpStatusCode.BadRequest));
    }
}
