/*
 * Tests importing and exporting container definitions under /api/DataContainerSettings, OData
 * metadata, and services called directly inside a scope whose HttpContext names a user. Defs
 * builds import JSON with single quotes turned into double: specialty 7 named "Sp" plus the table,
 * source definition 10 with Number and optionally Amount in specialty 7, and report definition 11
 * whose CommonSettings refers to 10 and 11. Ids in the JSON are remapped on import: the test that
 * re-imports into a second AppFactory checks that CommonSettings is rewritten to the new ids.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Claims;
using DevExtreme.AspNet.Data;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using ElnoVel.SourceData.Web.OData;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Formatter.Value;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElnoVel.Tests;

public class SettingsTests : IClassFixture<AppFactory>
{
    private const string Api = "/api/DataContainerSettings/";
    private readonly AppFactory _app;

    public SettingsTests(AppFactory app) => _app = app;

    /// <summary>
    /// The raw string uses $$$ so single and double braces stay literal JSON and only {{{t}}} and
    /// {{{amount}}} are interpolated; the \" inside CommonSettings is untouched by the quote
    /// replacement.
    /// </summary>
    private static string Defs(string t, string amount = ",{'DbColumnName':'Amount','SpecialtyId':7}") => $$$"""
        {'Specialties':[{'Id':7,'Name':'Sp{{{t}}}'}],'Definitions':[{'Id':10,'DbTableName':'{{{t}}}','SpecialtyId':7,
        'Columns':[{'DbColumnName':'Number'}{{{amount}}}]},{'Id':11,'DbTableName':'{{{t}}}R','DataContainerType':2,
        'CommonSettings':'{\"SimpleReport\":{\"SourceDataContainerDefinitionId\":10,\"ResultDataContainerDefinitionId\":11}}'}]}
        """.Replace('\'', '"');

    /// <summary>
    /// Sends the text as one multipart file in the field "files[]"; the file name's extension is
    /// checked, as the .txt case shows.
    /// </summary>
    private static Task<HttpResponseMessage> ImportAsync(AppFactory app, string text, string name = "d.json") =>
        app.As("admin").PostAsync(Api + "ImportDataContainerDefinitions", new MultipartFormDataContent { { new StringContent(text), "files[]", name } });

    private static async Task<(SourceDataDefinition definition, string specialty)> StoredAsync(AppFactory app, string table)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SourceDataDbContext>();
        var definition = await db.SourceDataDefinitions.AsNoTracking().SingleAsync(d => d.DbTableName == table);
        // The ?? 0 gives FindAsync a key when the definition has no specialty, and the name is
        // then null.
        return (definition, (await db.Specialties.FindAsync(definition.SpecialtyId ?? 0))?.Name);
    }

    [Fact]
    public async Task Import()
    {
        (await ImportAsync(_app, Defs("Imp"))).EnsureSuccessStatusCode();
        var (stored, specialty) = await StoredAsync(_app, "Imp");
        Assert.Equal(["Number", "Amount"], stored.Columns.Select(c => c.DbColumnName));
        // The imported specialty keeps the name SpImp, and the Amount column gets the same new
        // specialty id as its definition.
        Assert.Equal(("SpImp", stored.SpecialtyId), (specialty, stored.Columns[1].SpecialtyId));
        (await ImportAsync(_app, Defs("Imp", ""))).EnsureSuccessStatusCode();
        // Importing again without Amount removes that column from the stored definition.
        Assert.Equal(["Number"], (await StoredAsync(_app, "Imp")).definition.Columns.Select(c => c.DbColumnName));

        // Error codes are answered in the body.
        Assert.Contains("FileIsEmpty", await (await ImportAsync(_app, "")).Content.ReadAsStringAsync());
        Assert.Contains("NotSupportedFileExtension", await (await ImportAsync(_app, "{}", "d.txt")).Content.ReadAsStringAsync());
        // Truncated JSON gives 400 without a stack trace in the body.
        var broken = await ImportAsync(_app, "{'Definitions':[");
        Assert.Equal(HttpStatusCode.BadRequest, broken.StatusCode);
        Assert.DoesNotContain("StackTrace", await broken.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ExportDownloadAndReimport()
    {
        await ImportAsync(_app, Defs("Exp"));
        // The URL comes back as a JSON string, so its quotes are trimmed.
        var link = (await _app.As("admin").GetStringAsync(Api + "ExportDataContainerDefinitionsAndRelations/DownloadUrl")).Trim('"');
        var response = (await _app.As(null).GetAsync(link)).EnsureSuccessStatusCode();
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        var json = new StreamReader(zip.GetEntry("definitionsExport.json").Open()).ReadToEnd();
        Assert.Contains("Specialties: ", new StreamReader(zip.GetEntry("exportSummary.txt").Open()).ReadToEnd());
        // The link works once, and replacing its last 36 characters, the length of a GUID string,
        // with a new GUID gives 403.
        foreach (var bad in new[] { link, link[..^36] + Guid.NewGuid() })
            Assert.Equal(HttpStatusCode.Forbidden, (await _app.As(null).GetAsync(bad)).StatusCode);

        // A second factory with its own empty databases; a container created there first means the
        // imported definitions cannot simply reuse their exported ids.
        using var empty = new AppFactory();
        await empty.CreateContainerAsync(AppFactory.SampleDefinition("Shift"));
        (await ImportAsync(empty, json)).EnsureSuccessStatusCode();
        var ((copy, specialty), (report, _)) = (await StoredAsync(empty, "Exp"), await StoredAsync(empty, "ExpR"));
        Assert.Equal(["Number", "Amount"], copy.Columns.Select(c => c.DbColumnName));
        Assert.Equal(("SpExp", copy.SpecialtyId), (specialty, copy.Columns[1].SpecialtyId));
        // CommonSettings now names the copy's new id and the report's new id.
        Assert.Equal($$$"""{"SimpleReport":{"SourceDataContainerDefinitionId":{{{copy.Id}}},"ResultDataContainerDefinitionId":{{{report.Id}}}}}""", report.CommonSettings);
    }

    [Fact]
    public async Task ExportEveryStructure()
    {
        await _app.CreateContainerAsync(AppFactory.SampleDefinition("Every"));
        var all = JArray.Parse(await _app.As("admin").GetStringAsync(Api + "ExportEveryStructure"));
        // The export uses camel-case names; the Every container has its two columns.
        Assert.Equal(2, all.Single(d => (string)d["dbTableName"] == "Every")["columns"].Count());
    }

    [Fact]
    public async Task ODataMetadataAndDisabledController()
    {
        SpecialtyListItemDto specialty = new() { Name = "OdSp" };
        using (var scope = _app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SourceDataDbContext>();
            db.Specialties.Add(specialty);
            // Saved first so specialty.Id exists before the referent's membership refers to it.
            await db.SaveChangesAsync();
            db.SpecialtyUsers.Add(new() { SpecialtyId = specialty.Id, UserName = "referent" });
            await db.SaveChangesAsync();
        }
        var definition = AppFactory.SampleDefinition("OD", DataContainerType.DataContainer);
        definition.Columns.Add(new() { DbColumnName = "Secret", SpecialtyId = specialty.Id, Order = 2 });
        var id = await _app.CreateContainerAsync(definition);
        var odata = $"/api/DataContainer/Data/{id}/odata/";
        var metadata = await _app.As(null).GetStringAsync(odata + "$metadata");
        // The key comes from the IsKey column Name, and the metadata is readable with no X-User.
        Assert.Contains("<Key><PropertyRef Name=\"Name\" /></Key>", metadata);
        // the model follows the caller's specialties
        Assert.Equal((false, true, false), (metadata.Contains("Secret"), (await _app.As("referent").GetStringAsync(odata + "$metadata")).Contains("Secret"),
            (await _app.As("user").GetStringAsync(odata + "$metadata")).Contains("Secret")));
        Assert.Contains("<EntitySet Name=\"OD\" EntityType=\"ns.OD\" />", metadata);
        var response = await _app.As("admin").GetAsync(odata + "OD");
        // Reading the entity set is expected to fail with status 500 and the message shown.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("OData is currently disabled", await response.Content.ReadAsStringAsync());
    }

    private static IServiceProvider SignedIn(IServiceScope scope, string user)
    {
        // Sets the accessor's HttpContext for this scope, so services resolved from it see the
        // user; giving an authentication type makes the identity authenticated.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = new(new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], "T")) };
        return scope.ServiceProvider;
    }

    [Fact]
    public async Task DataSourceCompanyFilter()
    {
        using var scope = _app.Services.CreateScope();
        var provider = SignedIn(scope, "admin").GetRequiredService<IDataSourceProvider>();
        foreach (var company in new[] { false, true })
        {
            var definition = AppFactory.SampleDefinition("Ds" + company, DataContainerType.DataContainer);
            // Name requires the claim "read"; in the second pass a Company column marks each row's
            // company.
            definition.Columns[0].Claims = [new() { ClaimName = "read" }];
            if (company)
                definition.Columns.Add(new() { DbColumnName = "Company", IsCompanyId = true, Order = 2 });
            var id = await _app.CreateContainerAsync(definition, new Dictionary<string, object> { ["Name"] = "c1", ["Company"] = "C1" }, new Dictionary<string, object> { ["Name"] = "c2", ["Company"] = "C2" });
            var source = provider.DataSources[id.ToString()];
            var type = new EdmEntityTypeReference((await source.GetEdmModel()).EntityContainer.EntitySets().Single().EntityType(), false);
            // Reads all rows as a collection of the model's single entity type.
            var rows = await source.Get(type, new(new EdmCollectionTypeReference(new EdmCollectionType(type))));
            // admin holds claim "read" for unit C1 only
            Assert.Equal(company ? ["c1"] : ["c1", "c2"], rows.Select(r => r.TryGetPropertyValue("Name", out var v) ? v : "unset"));
        }
    }

    [Fact]
    public async Task RowsSpecialtyFilterAndLoadOptions()
    {
        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SourceDataDbContext>();
        SpecialtyListItemDto mine = new() { Name = "Mine" }, other = new() { Name = "Other" };
        db.Specialties.AddRange(mine, other);
        await db.SaveChangesAsync();
        db.SpecialtyUsers.Add(new() { SpecialtyId = mine.Id, UserName = "user" });
        await db.SaveChangesAsync();
        var definition = AppFactory.SampleDefinition("Rows");
        definition.Columns.AddRange([new() { DbColumnName = "M", SpecialtyId = mine.Id, Order = 2 }, new() { DbColumnName = "O", SpecialtyId = other.Id, Order = 3 }]);
        var id = await _app.CreateContainerAsync(definition, AppFactory.Row("a", 1), AppFactory.Row("b", 2), AppFactory.Row("c", 3), AppFactory.Row("d", 4));

        var service = SignedIn(scope, "user").GetRequiredService<ISourceDataService>();
        var all = SpecialtyFilterContext.NoFilter();
        // AllUserSpecialties keeps M, in the user's specialty, and drops O, while NoFilter keeps
        // all 4 columns.
        var filtered = await service.GetSourceDataAsync(id, SpecialtyFilterContext.AllUserSpecialties());
        Assert.Equal(["Name", "Amount", "M"], filtered.SourceDataDefinition.Columns.Select(c => c.DbColumnName));
        Assert.False(filtered.Rows[0].ContainsKey("O"));
        Assert.Equal(4, (await service.GetSourceDataAsync(id, all)).SourceDataDefinition.Columns.Count);

        // Amount >= 2 leaves 2, 3 and 4; sorting descending gives 4, 3, 2, and skipping 1 then
        // taking 2 gives 3, 2.
        var options = new DataSourceLoadOptionsBase { Filter = new List<object> { "Amount", ">=", 2 }, Sort = [new() { Selector = "Amount", Desc = true }], Skip = 1, Take = 2 };
        var page = await service.GetSourceDataAsync(id, all, options);
        Assert.Equal([3L, 2L], page.Rows.Select(r => (long)r["Amount"]));
        // The total count is 3, from the filter alone, without Skip and Take.
        Assert.Equal(3, await service.GetSourceDataTotalCountAsync(id, all, options, null));
    }
}
