/*
 * Integration tests for the Specialty HTTP API. Each test builds its own AppFactory, so no state
 * crosses tests. Three helpers wrap the requests: Add posts a name and returns the new id,
 * SetUsers replaces a specialty's user list, and Get parses any GET body into a JToken. The tests
 * create specialties as "admin" and then check listing order, case-insensitive name rules,
 * deletion guards, user replacement, master data configuration and authority, and owner or
 * referent standing, asking as other users where access differs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using static ElnoVel.SourceData.Specialty.SpecialtyUserRole;

namespace ElnoVel.Tests;

public class SpecialtyTests
{
    /// <summary>
    /// Base route. The helpers and the tests append sub-paths and ids to it.
    /// </summary>
    private const string Url = "/api/SourceData/Specialty";

    /// <summary>
    /// The response body is read as the new specialty's int id, and the status code is not checked.
    /// </summary>
    private static async Task<int> Add(HttpClient admin, string name) =>
        await (await admin.PostAsJsonAsync(Url, new { Name = name })).Content.ReadFromJsonAsync<int>();

    /// <summary>
    /// The id goes both in the route and in the body. The whole list is sent at once, and
    /// UsersAreReplaced shows that it replaces the earlier list rather than adding to it.
    /// </summary>
    private static Task SetUsers(HttpClient admin, int id, params (string UserName, SpecialtyUserRole Role)[] users) =>
        admin.PutAsJsonAsync($"{Url}/{id}/Users", new { SpecialtyId = id, Users = users.Select(u => new { u.UserName, u.Role }) });

    /// <summary>
    /// Parsing into a JToken lets the same helper return arrays, objects or bare true/false values.
    /// GetStringAsync throws on a non-success status, so a refused Get fails the test.
    /// </summary>
    private static async Task<JToken> Get(HttpClient client, string path) => JToken.Parse(await client.GetStringAsync(Url + path));

    [Fact]
    public async Task ListIsInOrderOrByNameForAdminAndSpecialtyUsersOnly()
    {
        using var app = new AppFactory();
        var admin = app.As("admin");
        // Zeta's id is kept so that "user" can later be given a role on it.
        var id = await Add(admin, "Zeta");
        await Add(admin, "Alpha");
        await Add(admin, "beta");
        // With no sort flag, the list keeps creation order.
        Assert.Equal(["Zeta", "Alpha", "beta"], (await Get(admin, "")).Select(s => (string)s["Name"]));
        // Sorting by name puts "beta" between "Alpha" and "Zeta", so the comparison ignores case.
        // An ordinal comparison would put "Zeta" before "beta".
        Assert.Equal(["Alpha", "beta", "Zeta"], (await Get(admin, "?sortBySpecialtyName=true")).Select(s => (string)s["Name"]));
        // Before it has any specialty role, "user" is refused the list.
        Assert.Equal(HttpStatusCode.Forbidden, (await app.As("user").GetAsync(Url)).StatusCode);
        await SetUsers(admin, id, ("user", Referent));
        // Being Referent on a single specialty is enough to read the list.
        Assert.Equal(HttpStatusCode.OK, (await app.As("user").GetAsync(Url)).StatusCode);
    }

    [Fact]
    public async Task NameChecksIgnoreCaseAndTheGivenId()
    {
        using var app = new AppFactory();
        var admin = app.As("admin");
        var id = await Add(admin, "Finance");
        // The lower-case "finance" matches "Finance", so the existence check ignores case.
        Assert.True((bool)await Get(admin, "/Exists/finance"));
        // Passing the specialty's own id excludes it from the check, so a rename to its current
        // name is not a conflict.
        Assert.False((bool)await Get(admin, $"/Exists/Finance/{id}"));
        await Add(admin, "ÁFA");
        // Case folding also covers non-ASCII letters: "áfa" matches "ÁFA".
        Assert.True((bool)await Get(admin, "/Exists/áfa"));
        // Creating a name that differs only in case is refused.
        Assert.False((await admin.PostAsJsonAsync(Url, new { Name = "áFA" })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task CreateRenameReorderAndDeleteOnlyWhenNothingBelongsToIt()
    {
        using var app = new AppFactory();
        var admin = app.As("admin");
        var a = await Add(admin, "A");
        var b = await Add(admin, "B");
        var c = await Add(admin, "C");
        // Renaming A to B, which another specialty holds, gives 400 with an "already exists"
        // message.
        var taken = await admin.PutAsJsonAsync($"{Url}/{a}", new { Name = "B" });
        Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
        Assert.Contains("already exists", await taken.Content.ReadAsStringAsync());
        (await admin.PutAsJsonAsync($"{Url}/{a}", new { Name = "A2" })).EnsureSuccessStatusCode();
        Assert.Equal("A2", (string)(await Get(admin, $"/{a}"))["Name"]);
        (await admin.PutAsJsonAsync($"{Url}/Reorder", new { SpecialtyIds = new[] { c, a, b } })).EnsureSuccessStatusCode();
        Assert.Equal([c, a, b], (await Get(admin, "")).Select(s => (int)s["Id"]));

        var container = AppFactory.SampleDefinition("T1");
        (container.SpecialtyId, container.Columns[1].SpecialtyId) = (a, b);
        await app.CreateContainerAsync(container);
        // Specialties referenced by a container or a column cannot be deleted, while the unused c
        // can.
        Assert.False((bool)await Get(admin, $"/SpecialtyCanBeDeleted/{a}"));
        Assert.False((bool)await Get(admin, $"/SpecialtyCanBeDeleted/{b}"));
        Assert.True((bool)await Get(admin, $"/SpecialtyCanBeDeleted/{c}"));
        (await admin.DeleteAsync($"{Url}/{c}")).EnsureSuccessStatusCode();
        // Three were created and c was deleted, so two remain.
        Assert.Equal(2, (await Get(admin, "")).Count());
    }

    [Fact]
    public async Task UsersAreReplaced()
    {
        using var app = new AppFactory();
        var admin = app.As("admin");
        var id = await Add(admin, "S");
        // The candidate user list holds four user names in alphabetical order.
        Assert.Equal(["admin", "owner", "referent", "user"], (await Get(admin, "/UserListForSpecialty")).Select(u => (string)u));
        await SetUsers(admin, id, ("owner", Owner), ("referent", Referent));
        // The second call replaces the first two users, leaving only "user".
        await SetUsers(admin, id, ("user", Owner));
        Assert.Equal("user", (string)(await Get(admin, $"/{id}/Users")).Single()["UserName"]);
    }

    [Fact]
    public async Task EntitiesNameTheirSpecialty()
    {
        using var app = new AppFactory();
        var admin = app.As("admin");
        var id = await Add(admin, "S");
        var report = AppFactory.SampleDefinition("R", DataContainerType.Report);
        report.SpecialtyId = id;
        await app.CreateContainerAsync(report);
        // The single entity, the report, carries the name of its specialty rather than only its
        // id.
        Assert.Equal("S", (string)(await Get(admin, "/Entities")).Single()["SpecialtyName"]);
    }

    [Fact]
    public async Task MasterDataConfigurationAuthorityAndExpressions()
    {
        using var app = new AppFactory();
        var admin = app.As("admin");
        var id = await Add(admin, "S");
        await SetUsers(admin, id, ("referent", Referent));
        var m = AppFactory.SampleDefinition("M", DataContainerType.MasterData);
        var md = await app.CreateContainerAsync(m);
        // The second column is Amount, the one that gets authority below.
        var col = m.Columns[1].Id;

        // Posts the expression for checking against master data md's columns and returns the
        // parsed result object.
        var validate = async (string e) => JToken.Parse(await (await admin.PostAsJsonAsync($"{Url}/MasterData/{md}/ValidateExpression", new { Expression = e })).Content.ReadAsStringAsync());
        Assert.True((bool)(await validate("Amount > 1"))["IsValid"]);
        // Cost is not a column of the definition, and the error message names it.
        Assert.Equal("no such column: Cost", (string)(await validate("Cost > 1"))["ErrorMessage"]);
        // Text that tries to end the expression and add a statement is reported invalid.
        Assert.False((bool)(await validate("1) ; DROP TABLE [M]; --"))["IsValid"]);

        // The save response is not checked. The read-back below proves that the filter was stored.
        await admin.PutAsJsonAsync($"{Url}/{id}/MasterData/{md}/SaveConfiguration", new { SpecialtyId = id, MasterDataId = md, FilterExpression = "Amount > 1" });
        Assert.Equal("Amount > 1", (string)(await Get(admin, $"/{id}/MasterData/{md}/Configuration"))["FilterExpression"]);
        Assert.True((bool)(await Get(admin, $"/{id}/MasterDataList")).Single()["HasConfiguration"]);

        await admin.PutAsJsonAsync($"{Url}/{id}/Authority/{md}", new { SpecialtyId = id, MasterDataId = md, Authorities = new[] { new { DataContainerColumnId = col, CanEdit = true, Rules = "Amount >= 0" } } });
        // Authority is listed for each column in order. The first column has none saved, so
        // CanEdit is false; the second was saved with true.
        Assert.Equal([false, true], (await Get(admin, $"/{id}/Authority/{md}")).Select(a => (bool)a["CanEdit"]));
        Assert.Equal("Amount >= 0", (string)(await Get(admin, $"/{id}/Authority/{md}/{col}")).Single()["Rules"]);
        // The referent's table definition for this specialty lists only Amount, the one column
        // that has authority.
        Assert.Equal("Amount", (string)(await Get(app.As("referent"), $"/MasterData/{md}/DataTableDefinition/{id}"))["Columns"].Single()["Name"]);
        // "user" holds no role on this specialty and is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await app.As("user").GetAsync($"{Url}/MasterData/{md}/DataTableDefinition/{id}")).StatusCode);
    }

    [Fact]
    public async Task OwnersAndReferentsStanding()
    {
        using var app = new AppFactory();
        var admin = app.As("admin");
        var rs = await Add(admin, "Report");
        var cs = await Add(admin, "Column");
        // On the report's specialty, "owner" is Owner and "user" is only Referent. On the column's
        // specialty, "referent" is Referent.
        await SetUsers(admin, rs, ("owner", Owner), ("user", Referent));
        await SetUsers(admin, cs, ("referent", Referent));
        var definition = AppFactory.SampleDefinition("R", DataContainerType.Report);
        (definition.SpecialtyId, definition.Columns[1].SpecialtyId) = (rs, cs);
        var report = await app.CreateContainerAsync(definition);

        var ask = async (string user, string path) => (bool)await Get(app.As(user), path);
        // Owning the report's specialty makes "owner" pass the owner-on-report check.
        Assert.True(await ask("owner", $"/IsReportOwnerAndSpecialtyOwnerUserOnReport/{report}"));
        // Being Referent on the report's specialty does not make "user" an owner.
        Assert.False(await ask("user", $"/IsSpecialtyOwnerOnDataContainer/{report}"));
        // A role on a column's specialty counts as being a specialty user of the container.
        Assert.True(await ask("referent", $"/IsSpecialtyUserOnDataContainer/{report}"));
        // "referent" has exactly one role on this report, serialized as the number 1.
        Assert.Equal(1, (int)(await Get(app.As("referent"), $"/GetCurrentUserSpecialtyUserRolesForDataContainer/{report}")).Single());
        // "referent" belongs only to the Column specialty.
        Assert.Equal("Column", (string)(await Get(app.As("referent"), "/GetCurrentUserSpecialties")).Single()["Name"]);

        // Owner of the report specialty passes, and referent on a column specialty passes.
        // Referent on the report's own specialty alone does not.
        foreach (var (user, expected) in new[] { ("owner", true), ("referent", true), ("user", false) })
        {
            // The report attribute asks this; here the service is asked as each user.
            app.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
            { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], "test")) };
            // A new scope is created after the context is set, so a fresh scoped service is
            // resolved for each user.
            using var scope = app.Services.CreateScope();
            Assert.Equal(expected, await scope.ServiceProvider.GetRequiredService<ISpecialtyService>().IsUserSpecialtyOwnerOrAnyColumnReferentsAsync(report));
        }
    }

    [Fact]
    public async Task MasterDataSwitchedOffAnswers400()
    {
        using var app = new AppFactory();
        // A derived host with master data switched off. The outer app stays undisposed until the
        // end of the test.
        using var off = app.WithWebHostBuilder(b => b.UseSetting("DataContainer:DataContainerMasterDataTypeAllowed", "false"));
        var admin = off.CreateClient();
        // The derived client has no user set up, so the header naming the caller is added by hand.
        admin.DefaultRequestHeaders.Add("X-User", "admin");
        // No specialty exists, yet the answer is 400 rather than not found, so the setting is
        // checked before any lookup.
        var response = await admin.GetAsync($"{Url}/1/MasterDataList");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The error body's detailedMessage names the setting that blocks the request.
        Assert.Contains("DataContainerMasterDataTypeAllowed", (string)JToken.Parse(await response.Content.ReadAsStringAsync())["detailedMessage"]);
    }
}
