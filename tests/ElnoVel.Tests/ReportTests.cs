/*
 * Tests report definitions, data tabs, row modifications and access rules under /api/Report,
 * calling as admin, a specialty owner, a specialty referent and a plain user. CreateReportAsync
 * makes a fresh source container under a random table name, with its Amount column in specialty 2,
 * then posts a specialty 1 report copying Name as "Who" and Amount and adding a computed "Double"
 * of [Amount] * 2. SetUsersAsync replaces every specialty membership, so each test sets the users
 * it needs. Rows reads a tab's Rows array, and Names turns it into "name" or
 * "name:ModificationType" for compact asserts.
 */
using Code = System.Net.HttpStatusCode;
using System.Text;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Specialty;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElnoVel.Tests;

public class ReportTests : IClassFixture<AppFactory>
{
    private const string B = "/api/Report/";
    private readonly AppFactory _app;
    private readonly HttpClient _admin;

    public ReportTests(AppFactory app) => (_app, _admin) = (app, app.As("admin"));

    /// <summary>
    /// Newtonsoft keeps the anonymous objects' PascalCase property names as written.
    /// </summary>
    private static StringContent Json(object o) => new(JsonConvert.SerializeObject(o), Encoding.UTF8, "application/json");

    /// <summary>
    /// Sends a PUT with no body; these actions take everything from the route.
    /// </summary>
    private Task<HttpResponseMessage> Put(string path, HttpClient client = null) => (client ?? _admin).PutAsync(B + path, null);

    /// <summary>
    /// Awaits a response and keeps only its status code.
    /// </summary>
    private static async Task<Code> S(Task<HttpResponseMessage> response) => (await response).StatusCode;

    /// <summary>
    /// Asserts 200 before parsing, so a failing call shows its status instead of a JSON error.
    /// </summary>
    private static async Task<JToken> Read(HttpResponseMessage r)
    {
        Assert.Equal(Code.OK, r.StatusCode);
        return JToken.Parse(await r.Content.ReadAsStringAsync());
    }

    // Source rows b 2, a 1, c 3 (Amount in specialty 2); report in specialty 1, sorted by Amount desc.
    private async Task<int> CreateReportAsync(object sorting = null)
    {
        var source = AppFactory.SampleDefinition("Src" + Guid.NewGuid().ToString("N"));
        source.SpecialtyId = 1;
        source.Columns[1].SpecialtyId = 2;
        await _app.CreateContainerAsync(source, AppFactory.Row("b", 2), AppFactory.Row("a", 1), AppFactory.Row("c", 3));
        return (int)await Read(await _admin.PostAsync(B + "Definition", Json(new
        {
            ReportName = "R",
            SourceDataContainerDefinitionId = source.Id,
            Columns = new object[] { new { SourceDataColumnId = source.Columns[0].Id, DisplayedName = "Who" },
                new { SourceDataColumnId = source.Columns[1].Id, DisplayedName = "Amount" }, new { DisplayedName = "Double", Expression = "[Amount] * 2", Type = 1 } },
            SortingColumns = sorting ?? new[] { new { NewDisplayedName = "Amount", SortingType = 1 } },
            SpecialtyId = 1
        })));
    }

    private async Task SetUsersAsync(params SpecialtyUser[] users)
    {
        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SourceDataDbContext>();
        // Removes every membership before adding, so users left by an earlier test in the shared
        // fixture do not count.
        db.SpecialtyUsers.RemoveRange(db.SpecialtyUsers);
        db.AddRange(users);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Owner belongs to the report's specialty 1 and Referent to specialty 2, the specialty of the
    /// Amount column.
    /// </summary>
    private static SpecialtyUser Owner => new() { SpecialtyId = 1, UserName = "owner", Role = SpecialtyUserRole.Owner };
    private static SpecialtyUser Referent => new() { SpecialtyId = 2, UserName = "referent", Role = SpecialtyUserRole.Referent };

    /// <summary>
    /// A null loadOptions sends an empty string, which answers differently from "{}", as the
    /// default-sorting test shows.
    /// </summary>
    private async Task<JArray> Rows(int id, string tab, string filters = null, string loadOptions = "{}", HttpClient client = null) =>
        (JArray)(await Read(await (client ?? _admin).GetAsync($"{B}Data/{id}/{tab}?loadOptions={Uri.EscapeDataString(loadOptions ?? "")}&modificationFilters={Uri.EscapeDataString(filters ?? "{}")}")))["Rows"];

    /// <summary>
    /// The ModificationType is appended only when it is an integer, so rows without one show just
    /// the name.
    /// </summary>
    private static string Names(JArray rows) => string.Join(",", rows.Select(r => r["Name"] + (r["ModificationType"]?.Type == JTokenType.Integer ? ":" + r["ModificationType"] : "")));

    [Fact]
    public async Task CreateCopiesSourceRowsWithComputedColumnAndNeedsAdminOrSpecialtyRole()
    {
        var id = await CreateReportAsync();
        var rows = await Rows(id, "Initials");
        // Sorted by Amount descending: c 3, b 2, a 1. Computed3 is the third, computed column,
        // giving 3 * 2 = 6 on c.
        Assert.Equal("c,b,a", Names(rows));
        Assert.Equal(6, (int)rows[0]["Computed3"]);
        await SetUsersAsync(Owner);
        // Owner of specialty 1 may create a definition; the plain user gets 403.
        var command = Json(new { ReportName = "X", SourceDataContainerDefinitionId = 1, Columns = new[] { new { SourceDataColumnId = 1, DisplayedName = "N" } } });
        Assert.Equal(Code.Forbidden, await S(_app.As("user").PostAsync(B + "Definition", command)));
        Assert.Equal(Code.OK, await S(_app.As("owner").PostAsync(B + "Definition", command)));
    }

    [Fact]
    public async Task UpdateCopyDelete()
    {
        var (id, other) = (await CreateReportAsync(), await CreateReportAsync());
        var columns = (JArray)(await Read(await _admin.GetAsync($"{B}Definition/{id}/Initials")))["Columns"];
        // the route names the report; a body naming another one changes nothing there
        var update = new { ReportId = other, ReportName = "R2", Columns = new[] { new { Id = (int)columns[0]["Id"], DisplayedName = "Person" } } };
        // The first column is renamed "Person".
        Assert.Equal(Code.OK, await S(_admin.PutAsync($"{B}Definition/{id}", Json(update))));
        // The Results definition lists one column, the renamed one.
        Assert.Equal("Person", (string)(await Read(await _admin.GetAsync($"{B}Definition/{id}/Results")))["Columns"].Single()["DisplayedName"]);
        // The copy keeps the rename, and its Initials list a,b,c rather than the original's c,b,a.
        var copy = (int)await Read(await _admin.PostAsync($"{B}Definition/{id}/Copy", Json(new { ReportId = other, ReportName = "C" })));
        Assert.Equal("Person", (string)(await Read(await _admin.GetAsync($"{B}Definition/{copy}/Initials")))["Columns"].Single()["DisplayedName"]);
        Assert.Equal("a,b,c", Names(await Rows(copy, "Initials")));
        // Deleting the copy answers true and leaves the original readable.
        Assert.True((bool)await Read(await _admin.DeleteAsync($"{B}Definition/{copy}")));
        Assert.Equal(Code.OK, await S(_admin.GetAsync($"{B}Definition/{id}/Initials")));
    }

    [Fact]
    public async Task DefinitionResultsAndSpecialtyColumnsAndExpressionValidation()
    {
        var id = await CreateReportAsync();
        // The Results definition is named after the report plus " - Results".
        Assert.Equal("R - Results", (string)(await Read(await _admin.GetAsync($"{B}Definition/{id}/Results")))["Name"]);
        await SetUsersAsync(Owner);
        // The owner cannot see Amount, which is in specialty 2, so only Who and Double are listed.
        var seen = await Read(await _app.As("owner").GetAsync($"{B}Definition/{id}/Initials"));
        Assert.Equal("Who,Double", string.Join(",", seen["Columns"].Select(c => c["DisplayedName"])));
        var body = new { SourceDataContainerDefinitionId = 1, Expression = "[Nope] + 1" };
        // An unknown column is reported as IsValid false, with a message naming it, rather than as
        // an error status.
        var result = await Read(await _admin.PostAsync(B + "Definition/ValidateComputedColumnExpression", Json(body)));
        Assert.False((bool)result["IsValid"]);
        Assert.Contains("Nope", (string)result["ErrorMessage"]);
    }

    [Fact]
    public async Task DataTabPredicatesDefaultSortingAndCount()
    {
        // With no sorting columns, "{}" lists a,b,c while an empty loadOptions keeps insertion
        // order b,a,c.
        var id = await CreateReportAsync(new object[0]);
        Assert.Equal("a,b,c", Names(await Rows(id, "Initials")));
        Assert.Equal("b,a,c", Names(await Rows(id, "Initials", loadOptions: null)));
        // Row edits need modification mode started first.
        await Put($"UpdateModificationStatus/{id}/Start/false");
        await _admin.PostAsync($"{B}Data/{id}", Json(new { Name = "d", Amount = 4 }));
        // Deleting row 1, b, marks it 3 in Initials; the added d is marked 1 and appears only in
        // Modifications.
        await _admin.DeleteAsync($"{B}Data/{id}/1");
        Assert.Equal("a,b:3,c", Names(await Rows(id, "Initials")));
        Assert.Equal("d:1", Names(await Rows(id, "Modifications", "{\"Add\":true}")));
        Assert.Equal("b:3,d:1", Names(await Rows(id, "Modifications", "{\"Add\":true,\"Remove\":true}")));
        // Results count the result container's rows, as they are listed
        Assert.Equal((3, 3), ((int)await Read(await _admin.GetAsync($"{B}Data/{id}/Count?tabType=Initials")),
            (int)await Read(await _admin.GetAsync($"{B}Data/{id}/Count?tabType=Results"))));

        // the default sort column Amount is hidden from the owner: rows are still sorted by it, a filter on it is refused
        await SetUsersAsync(Owner);
        // A second report with the default Amount sort, created after Owner is set.
        var sorted = await CreateReportAsync();
        var rows = await Rows(sorted, "Initials", client: _app.As("owner"));
        Assert.Equal(("c,b,a", null), (Names(rows), rows[0]["Amount"]));
        // Filtering on the hidden column is expected to fail with status 500.
        Assert.Equal(Code.InternalServerError, await S(_app.As("owner").GetAsync($"{B}Data/{sorted}/Initials?loadOptions={Uri.EscapeDataString("{\"Filter\":[\"Amount\",\">\",1]}")}")));
    }

    [Fact]
    public async Task RowEditsFollowModificationRules()
    {
        var id = await CreateReportAsync();
        // An edit before Start gives 400; after Start it succeeds, but adding an existing key a
        // gives 400.
        Assert.Equal(Code.BadRequest, await S(_admin.PutAsync($"{B}Data/{id}", Json(new { Id = 1, Amount = 5 }))));
        await Put($"UpdateModificationStatus/{id}/Start/false");
        Assert.Equal(Code.OK, await S(_admin.PutAsync($"{B}Data/{id}", Json(new { Id = 1, Amount = 5 }))));
        Assert.Equal(Code.BadRequest, await S(_admin.PostAsync($"{B}Data/{id}", Json(new { Name = "a", Amount = 9 }))));
        var a = Uri.EscapeDataString("{\"Name\":\"a\"}");
        // The same key a answers true with last segment 0 and false with 2.
        Assert.True((bool)await Read(await _admin.GetAsync($"{B}CheckKeyHashExist/{id}/0?row={a}")));
        Assert.False((bool)await Read(await _admin.GetAsync($"{B}CheckKeyHashExist/{id}/2?row={a}")));
        // Both b, edited to 5, and a are deleted, so both show 3, and b's OriginalValues keep its
        // source Amount 2.
        await _admin.DeleteAsync($"{B}Data/{id}/1");
        await _admin.DeleteAsync($"{B}Data/{id}/2");
        var all = "{\"Add\":true,\"Modify\":true,\"Remove\":true}";
        var rows = await Rows(id, "Modifications", all);
        Assert.Equal("b:3,a:3", Names(rows));
        Assert.Equal(2, (int)rows[0]["OriginalValues"]["Amount"]);
        Assert.Equal(Code.OK, await S(Put($"RestoreDeletedRow/{id}/1")));
        Assert.Equal(Code.OK, await S(Put($"RestoreDeletedRow/{id}/2")));
        // A row can be restored once; a second restore of row 2 gives 400.
        Assert.Equal(Code.BadRequest, await S(Put($"RestoreDeletedRow/{id}/2")));
        await _admin.PostAsync($"{B}Data/{id}", Json(new { Name = "d", Amount = 4 }));
        // After restore, b is again marked 2 for its edit, and the added d, with id 4, is marked
        // 1.
        Assert.Equal("b:2,d:1", Names(await Rows(id, "Modifications", all)));
        await _admin.DeleteAsync($"{B}Data/{id}/4");
        // Deleting the added row 4 drops it instead of marking it 3.
        Assert.Equal("b:2", Names(await Rows(id, "Modifications", all)));
    }

    [Fact]
    public async Task ModificationStatusForcedEndNeedsPermission()
    {
        var id = await CreateReportAsync();
        await SetUsersAsync(Owner);
        var owner = _app.As("owner");
        // Start records the owner, and a later Start by admin still answers "owner".
        Assert.Equal("owner", (string)(await Read(await Put($"UpdateModificationStatus/{id}/Start/false", owner)))["userName"]);
        Assert.Equal("owner", (string)(await Read(await Put($"UpdateModificationStatus/{id}/Start/false")))["userName"]);
        // A forced end is refused to the owner with 403 and allowed to admin with 204; afterwards
        // the owner cannot add rows.
        Assert.Equal(Code.Forbidden, await S(Put($"UpdateModificationStatus/{id}/ForcedEnd/true", owner)));
        Assert.Equal(Code.NoContent, await S(Put($"UpdateModificationStatus/{id}/ForcedEnd/true")));
        Assert.Equal(Code.BadRequest, await S(owner.PostAsync($"{B}Data/{id}", Json(new { Name = "x" }))));
    }

    [Fact]
    public async Task AttributeAdminOwnerReferentOnDefaultOnlyAndReportIdNeeded()
    {
        var id = await CreateReportAsync();
        await SetUsersAsync(Owner, Referent);
        // Blocks on Result to keep each status check on one line.
        Code Get(string user, string path) => _app.As(user).GetAsync(B + path).Result.StatusCode;
        Assert.Equal(Code.OK, Get("admin", $"Definition/{id}/Initials"));
        Assert.Equal(Code.OK, Get("owner", $"Definition/{id}/Initials"));
        // The referent, in specialty 2 only, is refused the definition but may read the count; a
        // user with no role is refused both.
        Assert.Equal(Code.Forbidden, Get("referent", $"Definition/{id}/Initials"));
        Assert.Equal(Code.OK, Get("referent", $"Data/{id}/Count"));
        Assert.Equal(Code.Forbidden, Get("user", $"Data/{id}/Count"));
        // A non-numeric report id gives 403, as does the owner's import.
        Assert.Equal(Code.Forbidden, Get("owner", "Definition/abc/Initials"));
        Assert.Equal(Code.Forbidden, await S(_app.As("owner").PutAsync(B + "Data/Import/Execute/2/" + id, Json(new { }))));
    }
}
