/*
 * Tests Excel export of report tabs through single-use download links, and Excel upload and import
 * into a report. CreateReportAsync builds a report with an initial row a and a row b marked
 * ModificationType 1, which exports as "New", plus a result container that the report's
 * CommonSettings points to. Admin obtains each link from downloadReportUrl, and the download is
 * then fetched with no X-User header, so the link alone must authorise it. ClosedXML opens the
 * returned workbooks so cells can be checked by row and column, with row 1 holding headers.
 */
using System.Net;
using System.Net.Http.Json;
using ClosedXML.Excel;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElnoVel.Tests;

public class ExportImportTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;
    private readonly HttpClient _admin;

    public ExportImportTests(AppFactory app)
    {
        _app = app;
        _admin = app.As("admin");
    }

    /// <summary>A report with an initial row a and a New row b; its result container has rows child (parent 2) and root.</summary>
    private async Task<(int Report, int Result)> CreateReportAsync(string table, bool export = true)
    {
        // The result container gets an extra Int column ParentId, which the tree export uses to
        // nest child under root.
        var result = AppFactory.SampleDefinition(table + "_result");
        result.Columns.Add(new() { DbColumnName = "ParentId", DisplayedName = "Parent", Type = DataContainerDataType.Int, Order = 2 });
        var resultId = await _app.CreateContainerAsync(result, new Dictionary<string, object> { ["Name"] = "child", ["ParentId"] = 2L }, AppFactory.Row("root", 1));
        var report = AppFactory.SampleDefinition(table, DataContainerType.Report);
        // Without ExportData, a download for the report is refused with 400, as the download
        // checks test shows.
        if (!export)
            report.Operations.Remove(DataContainerOperation.ExportData);
        // The report finds its result container through this JSON setting.
        report.CommonSettings = $"{{\"SimpleReport\":{{\"ResultDataContainerDefinitionId\":{resultId}}}}}";
        var newRow = AppFactory.Row("b", 2);
        newRow["ModificationType"] = 1;
        return (await _app.CreateContainerAsync(report, AppFactory.Row("a", 1), newRow), resultId);
    }

    /// <summary>
    /// Answers the download URL as text; each URL can be used only once.
    /// </summary>
    private async Task<string> LinkAsync(string path) => await _admin.GetStringAsync("/api/Report/downloadReportUrl/" + path);

    /// <summary>
    /// Asserts 200 before parsing, so an error response fails as a status mismatch instead of as a
    /// broken workbook.
    /// </summary>
    private static async Task<IXLWorksheet> SheetAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return new XLWorkbook(new MemoryStream(await response.Content.ReadAsByteArrayAsync())).Worksheet(1);
    }

    [Fact]
    public async Task ResultsExportAsNormalHistoryAndTreeList()
    {
        var (report, result) = await CreateReportAsync("ei_results");
        using (var scope = _app.Services.CreateScope())
        {
            var rows = scope.ServiceProvider.GetRequiredService<ISourceDataService>();
            var definition = await scope.ServiceProvider.GetRequiredService<ISourceDataDefinitionService>().GetSourceDataDefinitionAsync(result, SpecialtyFilterContext.NoFilter());
            // Renames row 1 of the result container (child) after creation, so Normal shows the
            // current value child2 while History shows the original "child" with "Modified" in
            // column 5.
            await rows.UpdateRowAsync(definition, 1, new Dictionary<string, object> { ["Name"] = "child2" });
        }
        var anonymous = _app.As(null);
        var normal = await SheetAsync(await anonymous.GetAsync(await LinkAsync($"{report}/Normal/Results")));
        // Row 1 holds the headers; the data follows in stored order.
        Assert.Equal(("Name", "child2", "root"), (normal.Cell(1, 1).GetString(), normal.Cell(2, 1).GetString(), normal.Cell(3, 1).GetString()));
        var history = await SheetAsync(await anonymous.GetAsync(await LinkAsync($"{report}/History/Results")));
        Assert.Equal(("child", "Modified"), (history.Cell(2, 2).GetString(), history.Cell(2, 5).GetString()));
        var tree = await SheetAsync(await anonymous.GetAsync(await LinkAsync($"{report}/TreeList/Results")));
        // TreeList puts root before its child.
        Assert.Equal(("root", "child2"), (tree.Cell(2, 2).GetString(), tree.Cell(3, 2).GetString()));
    }

    [Fact]
    public async Task InitialsAndModificationsExport()
    {
        var (report, _) = await CreateReportAsync("ei_tabs");
        var initials = await SheetAsync(await _app.As(null).GetAsync(await LinkAsync($"{report}/Normal/Initials")));
        // Initials holds only a: one header row and one data row, without the New row b.
        Assert.Equal(("a", 2), (initials.Cell(2, 1).GetString(), initials.LastRowUsed().RowNumber()));
        // The Add filter keeps added rows, and the last path segment "Changes" becomes the file
        // name Changes.xlsx.
        var link = await LinkAsync($"{report}/Normal/Modifications/Changes") + "&modificationFilters=" + Uri.EscapeDataString("{\"Add\":true}");
        var response = await _app.As(null).GetAsync(link);
        Assert.Equal("Changes.xlsx", response.Content.Headers.ContentDisposition.FileName);
        var changes = await SheetAsync(response);
        Assert.Equal(("b", "New"), (changes.Cell(2, 1).GetString(), changes.Cell(2, 3).GetString()));
    }

    [Fact]
    public async Task DownloadChecksTokenOperationAndContainer()
    {
        var (report, _) = await CreateReportAsync("ei_checks");
        var (other, _) = await CreateReportAsync("ei_checks2", export: false);
        var client = _app.As(null);
        var link = await LinkAsync($"{report}/Normal/Initials");
        // A link works once; reusing it, or replacing its token with a random GUID, gives 403.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(link)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(link)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(link.Split('=')[0] + "=" + Guid.NewGuid())).StatusCode);
        var wrong = await LinkAsync($"{report}/Normal/Initials");
        // A token is bound to its container id, so the same link with another id gives 403, while
        // an unknown id gives 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(wrong.Replace($"/Download/{report}/", $"/Download/{report - 1}/"))).StatusCode);
        // The report without ExportData answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(await LinkAsync($"{other}/Normal/Initials"))).StatusCode);
        var unknown = await LinkAsync($"{report}/Normal/Initials");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(unknown.Replace($"/Download/{report}/", "/Download/99999/"))).StatusCode);
        // Plain "user" cannot obtain a link at all.
        Assert.Equal(HttpStatusCode.Forbidden, (await _app.As("user").GetAsync($"/api/Report/downloadReportUrl/{report}/Normal/Initials")).StatusCode);
    }

    private static MultipartFormDataContent Upload(byte[] bytes, string name)
    {
        var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(bytes), "file", name);
        return form;
    }

    [Fact]
    public async Task UploadAndImportIntoReportKeepInvalidRows()
    {
        // Header Name, Amount; row x with 7 can be imported, row y with "many" is not a number.
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("S");
        sheet.Cell(1, 1).Value = "Name";
        sheet.Cell(1, 2).Value = "Amount";
        sheet.Cell(2, 1).Value = "x";
        sheet.Cell(2, 2).Value = 7;
        sheet.Cell(3, 1).Value = "y";
        sheet.Cell(3, 2).Value = "many";
        var bytes = new MemoryStream();
        workbook.SaveAs(bytes);

        // An empty file and three bytes that are not a workbook both give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _admin.PostAsync("/api/Report/Data/Import/SourceData/Upload", Upload([], "e.xlsx"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _admin.PostAsync("/api/Report/Data/Import/SourceData/Upload", Upload([1, 2, 3], "e.xlsx"))).StatusCode);
        var upload = await _admin.PostAsync("/api/Report/Data/Import/SourceData/Upload", Upload(bytes.ToArray(), "in.xlsx"));
        var uploaded = JObject.Parse(await upload.Content.ReadAsStringAsync());
        // The upload answers the header names and an importedHashId, which the import then refers
        // to.
        Assert.Equal(new[] { "Name", "Amount" }, uploaded["columns"].ToObject<string[]>());

        var (report, _) = await CreateReportAsync("ei_import");
        var input = new { DisplayedName = "in.xlsx", ImportedHashId = (string)uploaded["importedHashId"], SelectedColumns = new[] { "Name", "Amount" } };
        // The route carries the container type as a number and then the report id.
        var import = await _admin.PutAsJsonAsync($"/api/Report/Data/Import/Execute/{(int)DataContainerType.Report}/{report}", input);
        var result = JObject.Parse(await import.Content.ReadAsStringAsync());
        // x is imported and y is kept as an invalid row holding its raw values.
        Assert.Equal((1, 1), ((int)result["importedCount"], (int)result["invalidCount"]));
        Assert.Contains("many", (string)result["invalidRows"][0]["values"]);
        // The result carries a positive end-of-processing timestamp.
        Assert.True((long)result["endProcessingTimestamp"] > 0);

        var changes = await SheetAsync(await _app.As(null).GetAsync(await LinkAsync($"{report}/Normal/Modifications/New")));
        // The imported x lands among the New rows after b, on sheet row 3.
        Assert.Equal(("x", 7, "New"), (changes.Cell(3, 1).GetString(), changes.Cell(3, 2).GetValue<int>(), changes.Cell(3, 3).GetString()));

        // An invalid row can be deleted once; a second delete of the same id gives 400.
        var remove = $"/api/Report/Data/InvalidRow/{report}/{(int)result["invalidRows"][0]["id"]}";
        Assert.Equal(HttpStatusCode.OK, (await _admin.DeleteAsync(remove)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _admin.DeleteAsync(remove)).StatusCode);
    }
}
