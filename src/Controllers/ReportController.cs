/*
 * Serves the HTTP API for simple reports: it manages definitions, lists, counts and edits report
 * rows, hands out export downloads, imports uploads and queues transformation updates. Most read
 * paths first resolve the container to read with GetReportDataContainerId, where the Results tab
 * points to a result container named in the report's CommonSettings JSON. They then pick a
 * SpecialtyFilterContext from the all-data-containers admin permission: NoFilter for admins and
 * AllUserSpecialties for everyone else. For the Initials and Modifications tabs they also build a
 * filter string on ModificationType. Downloads take two calls: GetDownloadUrlForReports creates a
 * token bound to a container id and returns a URL, and the FileDownloadToken-authenticated
 * download actions validate that token against the same id before streaming the export.
 */
using AppFrm.Core.AuditLogging;
using AppFrm.Core.FileDownloadTokens;
using AppFrm.Core.Web.EndpointValidation;
using DevExtreme.AspNet.Data;
using ElnoVel.SourceData.Authorization;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Data.Keys;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Export;
using ElnoVel.SourceData.Import;
using ElnoVel.SourceData.Input;
using ElnoVel.SourceData.Specialty;
using ElnoVel.SourceData.Transformation;
using ElnoVel.SourceData.Transformation.DTOs;
using ElnoVel.SourceData.Web.Authorizations;
using ElnoVel.SourceData.Web.Enums;
using ElnoVel.SourceData.Web.Extensions;
using ElnoVel.SourceData.Web.Models;
using ElnoVel.SourceData.Web.Rights;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.OData.Edm;
using Newtonsoft.Json;
using System.Security.Claims;

namespace ElnoVel.Controllers;
[ApiController]
[Route("api/[controller]")]
public class ReportController : ControllerBase
{
    /// <summary>
    /// Injected services, assigned once in the constructor and never reassigned; the controller
    /// keeps no other per-instance state.
    /// </summary>
    private readonly IInternalReportService _reportService;
    private readonly ISourceDataService _sourceDataService;
    private readonly ISourceDataDefinitionService _sourceDataDefinitionService;
    private readonly IAuthorizationService _authorizationService;
    private readonly IFileDownloadTokenService _tokenService;
    private readonly ISourceDataExportService _sourceDataExportService;
    private readonly ISpecialtyService _specialtyService;
    private readonly ITransformationService _transformationService;
    private readonly ISourceDataImportService _sourceDataImportService;

    /// <summary>
    /// The parameter order differs from the field order, but each argument is stored in its
    /// matching field.
    /// </summary>
    public ReportController(IInternalReportService reportService, ISourceDataService sourceDataService, ISourceDataImportService sourceDataImportService, ISourceDataDefinitionService sourceDataDefinitionService, IAuthorizationService authorizationService, IFileDownloadTokenService tokenService, ISourceDataExportService sourceDataExportService, ISpecialtyService specialtyService, ITransformationService transformationService)
    {
        _reportService = reportService;
        _sourceDataService = sourceDataService;
        _sourceDataDefinitionService = sourceDataDefinitionService;
        _authorizationService = authorizationService;
        _tokenService = tokenService;
        _sourceDataExportService = sourceDataExportService;
        _sourceDataImportService = sourceDataImportService;
        _specialtyService = specialtyService;
        _transformationService = transformationService;
    }

    /// <summary>
    /// Returns true when the admin policy succeeds; only otherwise does it ask the specialty
    /// service whether the caller is a specialty user of the given container. The download-URL and
    /// transformation-status endpoints gate on this.
    /// </summary>
    private async Task<bool> AuthorizedBySuperadminOrSpecialtyUser(int? dataContainerId)
    {
        bool authorized = false;

        var authorizationResultAllDataContainersAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");
        if (authorizationResultAllDataContainersAdmin.Succeeded)
        {
            authorized = true;
        }
        else
        {
            var isSpecialtyUser = await _specialtyService.IsSpecialtyUserAsync(dataContainerId);
            if (isSpecialtyUser)
            {
                authorized = true;
            }
        }

        return authorized;
    }

    /// <summary>
    /// Creation is open to admins and to users who hold a specialty role on any container. This is
    /// wider than AuthorizedBySuperadminOrSpecialtyUser, which checks one container. Both success
    /// and denial are audit-logged.
    /// </summary>
    [HttpPost("Definition")]
    [Authorize]
    [AuthorizedBy("SuperAdmin vagy Szakterületi adatgazda bárhol.")]
    public async Task<IActionResult> AddSimpleReport([FromBody] AddSimpleReportCommand command, [FromServices] IAuditLogService auditLogService)
    {
        var authorizationResultAllDataContainersAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");
        // The || short-circuits, so the specialty lookup runs only for non-admins.
        bool authorized = authorizationResultAllDataContainersAdmin.Succeeded
            || await _specialtyService.IsUserSpecialtyAnyWhereAsync();

        if (authorized)
        {
            var id = await _reportService.AddSimpleReportAsync(command);

            // The log carries the new id and the column display names joined with commas; columns
            // "A" and "B" give "A,B".
            auditLogService.CreateLog(AuditLogEventType.Create("ReportController-AddSimpleReport"),
                $"Report {command.ReportName} ({id}) created, with columns: {string.Join(',', command.Columns.Select(i => i.DisplayedName))}"
            );

            return Ok(id);
        }

        // Denied attempts are logged before Forbid, so the audit trail records refusals as well as
        // creations.
        auditLogService.CreateLog(AuditLogEventType.Create("ReportController-AddSimpleReport"),
            $"Report {command.ReportName} creation was denied, with columns: {string.Join(',', command.Columns.Select(i => i.DisplayedName))}"
        );

        return Forbid();
    }

    [HttpPut("Definition/{reportId}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    public async Task<IActionResult> UpdateSimpleReport(int reportId, [FromBody] UpdateSimpleReportCommand command, [FromServices] IAuditLogService auditLogService)
    {
        // The attribute checked the route's report, so that is the one updated.
        command.ReportId = reportId;
        // The log entry is written before the update runs, so an update that throws still leaves
        // an "updated" entry.
        auditLogService.CreateLog(AuditLogEventType.Create("ReportController-UpdateSimpleReport"),
            $"Report {command.ReportName} ({command.ReportId}) updated, with columns: {string.Join(',', command.Columns.Select(i => i.DisplayedName))}"
        );

        await _reportService.UpdateSimpleReportAsync(command);
        return Ok();
    }

    [HttpPost("Definition/{reportId}/Copy")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    public async Task<IActionResult> CopySimpleReport(int reportId, [FromBody] CopySimpleReportCommand command)
    {
        // The route id overwrites any ReportId sent in the body, as in the update action.
        command.ReportId = reportId;
        var result = await _reportService.CopySimpleReportDefinitionAsync(command);
        return Ok(result).PreventCamelCase();
    }

    [HttpDelete("Definition/{reportId}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    public async Task<IActionResult> DeleteSimpleReport(int reportId, [FromServices] IAuditLogService auditLogService)
    {
        // Logged before the deletion call, so a failed delete is still recorded.
        auditLogService.CreateLog(AuditLogEventType.Create("ReportController-DeleteSimpleReport"), $"Report {reportId} deleted");

        var result = await _reportService.DeleteSimpleReportAsync(reportId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Admins get the definition unfiltered and everyone else through their specialties. For the
    /// Results tab this is the result container's definition rather than the report's own.
    /// </summary>
    [HttpGet("Definition/{reportId}/{tabType}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(true)]
    public async Task<IActionResult> GetSimpleReportDefinition(int reportId, SimpleReportTabType tabType)
    {
        var authorizationResultAllDataContainersAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");
        SpecialtyFilterContext specialtyFilterContext = authorizationResultAllDataContainersAdmin.Succeeded
            ? SpecialtyFilterContext.NoFilter() : SpecialtyFilterContext.AllUserSpecialties();

        // Remaps the id by tab. For example, report 12 with CommonSettings
        // SimpleReport.ResultDataContainerDefinitionId 40 and tab Results makes the call below
        // fetch definition 40. The remap itself reads settings unfiltered; only the fetch below
        // applies the caller's filter.
        reportId = await GetReportDataContainerId(reportId, tabType);

        var dto = await _reportService.GetSimpleReportDefinitionAsync(reportId, specialtyFilterContext);

        return Ok(dto).PreventCamelCase();
    }

    [HttpPost("Definition/ValidateComputedColumnExpression")]
    [Authorize]
    [AuthorizationTodo("[Low] Meg kell vizsgálni, hogy kell-e továbbkorlátozni")]
    public async Task<IActionResult> ValidateComputedColumnExpression(SimpleReportValidateComputedColumnExpressionCommand simpleReportComputedColumnValidateExpression)
    {
        // Only [Authorize] applies to this action; parsing and checking the expression happen
        // entirely in the report service.
        var result = await _reportService.ValidateSimpleReportComputedColumnExpressionAsync(simpleReportComputedColumnValidateExpression);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Returns a page of rows for one report tab. The steps are: audit the view, check the ViewData
    /// operation, remap the id for the tab, apply the caller's specialty filter, fill in a default
    /// sort and add the ModificationType filter.
    /// </summary>
    [HttpGet("Data/{reportId}/{tabType}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(true)]
    public async Task<IActionResult> GetSimpleReportData(int reportId, SimpleReportTabType tabType, [FromQuery] string modificationFilters, [FromQuery] string loadOptions, [FromServices] IAuditLogService auditLogService)
    {
        // Logged before any check, so a request later refused with 400 is still recorded as seen.
        auditLogService.CreateLog(AuditLogEventType.Create("ReportController-GetSimpleReportData"), $"Report {reportId} was seen");

        // Checked against the requested report id, before the Results tab remaps it. A missing
        // operation yields 400, not 403.
        if (!await _sourceDataDefinitionService.HasOperation(reportId, DataContainerOperation.ViewData))
        {
            return BadRequest();
        }

        reportId = await GetReportDataContainerId(reportId, tabType);

        var authorizationResultAllDataContainersAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");
        SpecialtyFilterContext specialtyFilterContext = authorizationResultAllDataContainersAdmin.Succeeded
            ? SpecialtyFilterContext.NoFilter() : SpecialtyFilterContext.AllUserSpecialties();

        // loadOptions is DevExtreme DataSourceLoadOptions JSON from the query string. When it is
        // absent, null is passed on and the default-sort block below is skipped.
        DataSourceLoadOptionsBase? deserializedLoadOptions = loadOptions != null
            ? JsonConvert.DeserializeObject<DataSourceLoadOptionsBase>(loadOptions)
            : null;

        // Fetched unfiltered so the column and sorting settings are complete whatever the caller's
        // specialties.
        var definiton = await _reportService.GetSimpleReportDefinitionAsync(reportId, SpecialtyFilterContext.NoFilter());

        // A sort sent by the client always wins; the definition's sort is used only when options
        // arrived with no Sort.
        if (deserializedLoadOptions != null && deserializedLoadOptions.Sort == null)
        {
            if (definiton.SortingColumns.Any())
            {
                // One SortingInfo per configured sorting column, in definition order. Each is
                // matched by NewDisplayedName to a column's DisplayedName, and that column's
                // DbColumnName becomes the Selector. For example, sorting column "Name" Descending
                // against a column DisplayedName "Name" with DbColumnName "col_3" gives
                // {Desc=true, Selector="col_3"}. If no column matches, First throws
                // InvalidOperationException.
                deserializedLoadOptions.Sort = new SortingInfo[definiton.SortingColumns.Count];
                for (int i = 0; i < definiton.SortingColumns.Count; i++)
                {
                    deserializedLoadOptions.Sort[i] = new SortingInfo
                    {
                        Desc = definiton.SortingColumns[i].SortingType == SortingType.Descending,
                        Selector = definiton.Columns.First(c => c.DisplayedName == definiton.SortingColumns[i].NewDisplayedName).DbColumnName
                    };
                }
            }
            else
            {
                // With no configured sort, rows are ordered ascending by the first column's
                // DbColumnName; First throws when the definition has no columns.
                deserializedLoadOptions.Sort = new SortingInfo[]
                {
                   new SortingInfo
                    {
                        Desc = false,
                        Selector = definiton.Columns.First().DbColumnName
                    }
                };
            }
        }

        // The filter stays empty unless the resolved definition is of type Report and the tab is
        // Initials or Modifications. So the Results tab, or a non-Report container, gets the empty
        // string.
        string realtedReportFilter = "";
        if (definiton.DataContainerType == DataContainerType.Report)
        {
            if (tabType == SimpleReportTabType.Initials)
            {
                realtedReportFilter = GetFilterPredicateInitial();
            }

            if (tabType == SimpleReportTabType.Modifications)
            {
                realtedReportFilter = GetFilterPredicateModificationFilters(modificationFilters);
            }
        }

        var data = await _sourceDataService.GetSourceDataAsync(
            reportId,
           specialtyFilterContext,
           deserializedLoadOptions,
           realtedReportFilter,
           true);

        // Only Modifications rows are post-processed by the report service before returning; other
        // tabs return what the source data service produced.
        if (tabType == SimpleReportTabType.Modifications)
        {
            await _reportService.ApplyReportModificationsAsync(data);
        }

        return Ok(data).PreventCamelCase();
    }

    /// <summary>
    /// Here tabType comes from the query string, not the route. Unlike the listing, the
    /// ModificationType filter is built whatever the container type, and no default sort is added
    /// because only a count is returned.
    /// </summary>
    [HttpGet("Data/{reportId}/Count")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(true)]
    public async Task<IActionResult> GetDataTotalCount(int reportId, SimpleReportTabType tabType, [FromQuery] string modificationFilters, [FromQuery] string loadOptions)
    {
        // As in the listing, ViewData is checked on the requested id before any remap.
        if (!await _sourceDataDefinitionService.HasOperation(reportId, DataContainerOperation.ViewData))
        {
            return BadRequest();
        }

        // As in the listing, the Results tab counts the result container's rows.
        if (tabType == SimpleReportTabType.Results)
        {
            reportId = await GetReportDataContainerId(reportId, tabType);
        }

        var authorizationResultAllDataContainersAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");

        DataSourceLoadOptionsBase? deserializedLoadOptions = loadOptions != null
            ? JsonConvert.DeserializeObject<DataSourceLoadOptionsBase>(loadOptions)
            : null;

        SpecialtyFilterContext specialtyFilterContext = authorizationResultAllDataContainersAdmin.Succeeded
            ? SpecialtyFilterContext.NoFilter() : SpecialtyFilterContext.AllUserSpecialties();

        string realtedReportFilter = "";
        if (tabType == SimpleReportTabType.Initials)
        {
            realtedReportFilter = GetFilterPredicateInitial();
        }

        if (tabType == SimpleReportTabType.Modifications)
        {
            realtedReportFilter = GetFilterPredicateModificationFilters(modificationFilters);
        }

        var data = await _sourceDataService.GetSourceDataTotalCountAsync(
            reportId,
           specialtyFilterContext,
           deserializedLoadOptions,
           realtedReportFilter);

        return Ok(data).PreventCamelCase();
    }

    /// <summary>
    /// The row is a column-name to value map from the JSON body. Unlike the add and remove actions,
    /// exceptions are not caught here, so they reach the pipeline's error handling.
    /// </summary>
    [HttpPut("Data/{reportId}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    public async Task<IActionResult> UpdateDataRow(int reportId, [FromBody] IDictionary<string, object> row)
    {
        await _reportService.UpdateDataRow(reportId, row);
        return Ok();
    }

    [HttpPost("Data/{reportId}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    public async Task<IActionResult> AddDataRow(int reportId, [FromBody] IDictionary<string, object> row)
    {
        // A ReportModifyDataRowException from the service becomes a 400 with the exception as the
        // response body; any other exception propagates.
        try
        {
            await _reportService.AddDataRow(reportId, row);
            return Ok();
        }
        catch (ReportModifyDataRowException ex)
        {
            return BadRequest(ex);
        }
    }

    [HttpDelete("Data/{reportId}/{rowId}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    public async Task<IActionResult> RemoveDataRow(int reportId, int rowId)
    {
        try
        {
            // Same contract as AddDataRow: ReportModifyDataRowException maps to 400.
            await _reportService.RemoveDataRow(reportId, rowId);
            return Ok();
        }
        catch (ReportModifyDataRowException ex)
        {
            return BadRequest(ex);
        }
    }

    [HttpPut("RestoreDeletedRow/{reportId}/{rowId}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    public async Task<IActionResult> RestoreDeletedRow(int reportId, int rowId)
    {
        try
        {
            // Same contract as RemoveDataRow, restoring the row identified by rowId.
            await _reportService.RestoreDeletedRow(reportId, rowId);

            return Ok();
        }
        catch (ReportModifyDataRowException ex)
        {
            return BadRequest(ex);
        }
    }


    [HttpGet("CheckKeyHashExist/{reportId}/{rowId}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    public async Task<IActionResult> CheckKeyHashExist(int reportId, int rowId, [FromQuery] string row)
    {
        try
        {
            // The row arrives as a raw query-string value and is handed to the service with rowId,
            // which is passed last in a different order from the route. The result is a plain
            // boolean.
            bool result = await _reportService.RowKeyHashExist(reportId, row, rowId);

            return Ok(result);
        }
        catch (ReportModifyDataRowException ex)
        {
            return BadRequest(ex);
        }
    }

    [HttpGet("downloadReportUrl/{dataContainerId}/{downloadDataType}/{reportTabType}")]
    [Authorize]
    [AuthorizedBy("Superadmin vagy SpecialtyUser férhet hozzá")]
    public async Task<IActionResult> GetDownloadUrlForReports(int dataContainerId, DownloadDataTypes downloadDataType, SimpleReportTabType reportTabType)
    {
        // Delegates with a null report name. For the Modifications tab this makes the main
        // overload throw InvalidOperationException, so that tab must use the longer route.
        var response = await GetDownloadUrlForReports(dataContainerId, downloadDataType, reportTabType, null);
        return response;
    }

    /// <summary>
    /// Checks access on the requested container, then returns a relative download URL carrying a
    /// fresh token. The URL's shape and the container id the token is bound to depend on the tab.
    /// </summary>
    [HttpGet("downloadReportUrl/{dataContainerId}/{downloadDataType}/{reportTabType}/{reportName}")]
    [AuthorizedBy("Superadmin vagy SpecialtyUser férhet hozzá")]
    [Authorize]
    public async Task<IActionResult> GetDownloadUrlForReports(int dataContainerId, DownloadDataTypes downloadDataType, SimpleReportTabType reportTabType, string reportName)
    {
        var authorized = await AuthorizedBySuperadminOrSpecialtyUser(dataContainerId);
        if (authorized)
        {
            if (reportTabType == SimpleReportTabType.Modifications)
            {
                // Modifications needs a name because it becomes the downloaded file's name. Null
                // or "" is rejected; whitespace-only names pass.
                if (reportName is null || reportName.Equals(string.Empty))
                {
                    throw new InvalidOperationException();
                }
            }

            // Fetched unfiltered; only the Results branch reads it, to find the result container.
            var currentSourceDataDefinition = await _sourceDataDefinitionService.GetSourceDataDefinitionAsync(dataContainerId, SpecialtyFilterContext.NoFilter());

            switch (reportTabType)
            {
                case SimpleReportTabType.Initials:
                    var urlInitials = await GetDownloadUrl(dataContainerId, downloadDataType, reportTabType);
                    return Ok(urlInitials);
                case SimpleReportTabType.Results:
                    // The token and URL are issued for the result container id. The later download
                    // therefore validates against that id, while access was checked on the report
                    // id above.
                    var commonSettings = JsonConvert.DeserializeObject<DataContainerCommonSettingsDto>(currentSourceDataDefinition.CommonSettings!);
                    var resultsDataContainerId = commonSettings.SimpleReport!.ResultDataContainerDefinitionId;
                    var urlResults = await GetDownloadUrl(resultsDataContainerId, downloadDataType, reportTabType);
                    return Ok(urlResults);
                case SimpleReportTabType.Modifications:
                    var urlModificaitons = await GetDownloadUrl(dataContainerId, downloadDataType, reportTabType, reportName);
                    return Ok(urlModificaitons);
                default:
                    // An enum value outside the three tabs throws instead of returning a URL.
                    throw new InvalidOperationException();
            }
        }
        else
        {
            return Forbid();
        }
    }

    /// <summary>
    /// Builds a relative URL plus a token from the token service, keyed by
    /// SourceDataController.EXPORT_TOKEN_USED_BY_PARAM and the container id as a string. Both
    /// download helpers validate with the same two values, so the id in the URL must be the one the
    /// token was made for. The caller's "sub" claim, trimmed, goes into the token and may be null
    /// when the claim is absent.
    /// </summary>
    private async Task<string> GetDownloadUrl(int dataContainerId, DownloadDataTypes downloadDataType, SimpleReportTabType simpleReportTabType, string? exportResultFileName = null)
    {
        var claimsIdentity = this.User.Identity as ClaimsIdentity;
        string? sub = claimsIdentity?.FindFirst("sub")?.Value?.Trim();

        var token = await _tokenService.CreateToken(SourceDataController.EXPORT_TOKEN_USED_BY_PARAM, dataContainerId.ToString(), sub);
        string url;

        if (simpleReportTabType == SimpleReportTabType.Modifications)
        {
            // The tab is written as its integer so route binding converts it back to
            // SimpleReportTabType. The file name is percent-escaped, so "Q1 report" becomes
            // "Q1%20report". The extra segment selects the longer download route.
            url = $"/api/Report/Data/Report/{(int)simpleReportTabType}/Export/Download/{dataContainerId}/{downloadDataType}/{Uri.EscapeDataString(exportResultFileName)}?FDT={token}";
        }
        else
        {
            // With no name segment this matches the shorter route, which handles Initials and
            // Results.
            url = $"/api/Report/Data/Report/{(int)simpleReportTabType}/Export/Download/{dataContainerId}/{downloadDataType}?FDT={token}";
        }

        return url;
    }

    /// <summary>
    /// Handles only the Modifications tab; downloadDataType is bound but unused. The name is passed
    /// through ReportService.GetAllowedDownloadFileName and ".xlsx" is appended, so the content
    /// type found later follows from that extension.
    /// </summary>
    [Authorize(AuthenticationSchemes = "FileDownloadToken")]
    [HttpGet("Data/Report/{simpleReportTabType}/Export/Download/{dataContainerId}/{downloadDataType}/{exportResultFileName}")]
    public async Task<IActionResult> DownloadReportExportFile(
        int dataContainerId, DownloadDataTypes downloadDataType, string exportResultFileName,
        SimpleReportTabType simpleReportTabType, [FromQuery(Name = "FDT")] string token,
        [FromQuery] string? loadOptions = null, [FromQuery] string? modificationFilters = null)
    {
        if (simpleReportTabType != SimpleReportTabType.Modifications)
        {
            return BadRequest();
        }

        var result = await DownloadEditReportFile(dataContainerId, token, loadOptions, simpleReportTabType, modificationFilters, ReportService.GetAllowedDownloadFileName(exportResultFileName) + ".xlsx");
        return result;
    }

    /// <summary>
    /// Initials goes to the edit-report export and Results to the generic export using
    /// downloadDataType. Modifications is refused here because its URL always carries a file name
    /// and so matches the other route.
    /// </summary>
    [Authorize(AuthenticationSchemes = "FileDownloadToken")]
    [HttpGet("Data/Report/{simpleReportTabType}/Export/Download/{dataContainerId}/{downloadDataType}")]
    public async Task<IActionResult> DownloadReportExportFile(int dataContainerId, DownloadDataTypes downloadDataType,
        SimpleReportTabType simpleReportTabType, [FromQuery(Name = "FDT")] string token,
        [FromQuery] string? loadOptions = null)
    {
        if (simpleReportTabType == SimpleReportTabType.Initials)
        {
            var result = await DownloadEditReportFile(dataContainerId, token, loadOptions, simpleReportTabType, null);
            return result;
        }
        else if (simpleReportTabType == SimpleReportTabType.Results)
        {
            var result = await DownloadFile(dataContainerId, downloadDataType, token, loadOptions);
            return result;
        }
        else
        {
            return BadRequest();
        }
    }

    /// <summary>
    /// Order of checks: the ExportData operation gives 400, then the token must validate for this
    /// purpose and container id or the result is 403. Only then is the specialty filter chosen and
    /// the export run.
    /// </summary>
    private async Task<IActionResult> DownloadFile(int dataContainerId, DownloadDataTypes downloadDataType, string token, string? loadOptions, string? exportResultFileName = null)
    {
        try
        {
            bool canDownload = await _sourceDataDefinitionService.HasOperation(dataContainerId, DataContainerOperation.ExportData);

            if (!canDownload)
            {
                return BadRequest();
            }

            // A token that is not a GUID makes new Guid throw FormatException, which the catch
            // below does not handle.
            var validateResult = await _tokenService.ValidateToken(new Guid(token), SourceDataController.EXPORT_TOKEN_USED_BY_PARAM, dataContainerId.ToString());

            if (!validateResult.IsValid)
            {
                return Forbid();
            }

            var authorizationResultAllDataContainersAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");
            SpecialtyFilterContext specialtyFilterContext = authorizationResultAllDataContainersAdmin.Succeeded
                ? SpecialtyFilterContext.NoFilter() : SpecialtyFilterContext.AllUserSpecialties();

            DataSourceLoadOptionsBase? deserializedLoadOptions = loadOptions != null
                ? JsonConvert.DeserializeObject<DataSourceLoadOptionsBase>(loadOptions)
                : null;

            // Every supported case overwrites this default; an unsupported download type throws
            // before it is used.
            ExportSourceDataResult exportResult = new ExportSourceDataResult();

            switch (downloadDataType)
            {
                case DownloadDataTypes.Normal:
                    exportResult = await _sourceDataExportService.ExportSourceDataAsync(dataContainerId, specialtyFilterContext, deserializedLoadOptions);
                    break;
                case DownloadDataTypes.History:
                    // The history export takes no load options, so any paging or sorting in
                    // loadOptions is ignored for it.
                    exportResult = await _sourceDataExportService.ExportSourceDataHistoryAsync(dataContainerId, specialtyFilterContext);
                    break;
                case DownloadDataTypes.TreeList:
                    exportResult = await _sourceDataExportService.ExportTreeListSourceDataAsync(dataContainerId, specialtyFilterContext, deserializedLoadOptions);
                    break;
                default:
                    throw new InvalidOperationException($"This {downloadDataType} type of download data is not supported!");
            }

            // A caller-supplied name overrides the export's own. The content type comes from the
            // extension: "x.xlsx" maps to the spreadsheetml MIME type, and an unknown extension
            // leaves contentType null, giving application/octet-stream.
            string resultFileName = exportResultFileName ?? exportResult.FileName;
            string contentType;
            new FileExtensionContentTypeProvider()
                .TryGetContentType(resultFileName, out contentType);
            return File(exportResult.Stream, contentType ?? "application/octet-stream", resultFileName);
        }
        catch (SourceDataDefinitionDoesNotExistsException)
        {
            // A container whose definition does not exist yields 404 rather than an error.
            return NotFound();
        }
    }

    /// <summary>
    /// Mirrors DownloadFile's operation and token checks, but exports report rows with edit data.
    /// Its two callers pass only Initials or Modifications.
    /// </summary>
    private async Task<IActionResult> DownloadEditReportFile(int dataContainerId, string token, string? loadOptions, SimpleReportTabType simpleReportTabType, string? modificationFilters, string? exportResultFileName = null)
    {
        try
        {
            bool canDownload = await _sourceDataDefinitionService.HasOperation(dataContainerId, DataContainerOperation.ExportData);

            if (!canDownload)
            {
                return BadRequest();
            }

            var validateResult = await _tokenService.ValidateToken(new Guid(token), SourceDataController.EXPORT_TOKEN_USED_BY_PARAM, dataContainerId.ToString());

            if (!validateResult.IsValid)
            {
                return Forbid();
            }


            var authorizationResultAllDataContainersAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");
            SpecialtyFilterContext specialtyFilterContext = authorizationResultAllDataContainersAdmin.Succeeded
                ? SpecialtyFilterContext.NoFilter() : SpecialtyFilterContext.AllUserSpecialties();

            DataSourceLoadOptionsBase? deserializedLoadOptions = loadOptions != null
                ? JsonConvert.DeserializeObject<DataSourceLoadOptionsBase>(loadOptions)
                : null;

            ExportSourceDataResult exportResult = new ExportSourceDataResult();

            if (simpleReportTabType == SimpleReportTabType.Initials)
            {
                exportResult = await _sourceDataExportService.ExportReportSourceDataAsync(dataContainerId, specialtyFilterContext, deserializedLoadOptions);
            }
            else if (simpleReportTabType == SimpleReportTabType.Modifications)
            {
                // When the query has no modificationFilters, null is passed and no
                // ModificationType filter is built, unlike the listing, which always builds one
                // for this tab.
                string? filterPredicateModificationFilters = modificationFilters != null ? GetFilterPredicateModificationFilters(modificationFilters) : null;

                exportResult = await _sourceDataExportService.ExportReportEditSourceDataAsync(dataContainerId, specialtyFilterContext, deserializedLoadOptions, filterPredicateModificationFilters);
            }

            string resultFileName = exportResultFileName ?? exportResult.FileName;
            string contentType;
            new FileExtensionContentTypeProvider()
                .TryGetContentType(resultFileName, out contentType);
            return File(exportResult.Stream, contentType ?? "application/octet-stream", resultFileName);
        }
        catch (SourceDataDefinitionDoesNotExistsException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// A forced status change additionally needs either the modifyForcedClose permission or the
    /// admin permission. Both policies are evaluated before the check, and a non-forced change
    /// relies only on the attribute.
    /// </summary>
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    [HttpPut("UpdateModificationStatus/{reportId}/{updateModificationStatus}/{forcedUpdate}")]
    public async Task<IActionResult> UpdateModificationStatus(int reportId, SimpleReportUpdateModificationStatus updateModificationStatus, bool forcedUpdate)
    {
        if (forcedUpdate)
        {
            var authorizationResultReportModifyForcedClose = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.reports.modifyForcedClose");
            var authorizationResultAllDataContainersAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");

            if (!authorizationResultReportModifyForcedClose.Succeeded && !authorizationResultAllDataContainersAdmin.Succeeded)
            {
                return Forbid();
            }
        }

        var result = await _reportService.UpdateModificationStatus(reportId, updateModificationStatus);

        return Ok(result);
    }

    /// <summary>
    /// Returns reportId unchanged except for the Results tab, which returns
    /// SimpleReport.ResultDataContainerDefinitionId. Without CommonSettings, or when it has no
    /// SimpleReport section, even Results returns reportId. An unknown tab throws
    /// ReportTabTypeValidationException only when SimpleReport is present.
    /// </summary>
    private async Task<int> GetReportDataContainerId(int reportId, SimpleReportTabType tabType)
    {
        var dto = await _reportService.GetSimpleReportDefinitionAsync(reportId, SpecialtyFilterContext.NoFilter());

        if (dto.CommonSettings != null)
        {
            // CommonSettings is stored as JSON text, so it is parsed on every call rather than
            // cached.
            var commonSettings = JsonConvert.DeserializeObject<DataContainerCommonSettingsDto>(dto.CommonSettings);

            if (commonSettings.SimpleReport is not null)
            {
                switch (tabType)
                {
                    case SimpleReportTabType.Initials:
                        return reportId;
                    case SimpleReportTabType.Modifications:
                        return reportId;
                    case SimpleReportTabType.Results:
                        return commonSettings.SimpleReport.ResultDataContainerDefinitionId;
                    default:
                        throw new ReportTabTypeValidationException($"Invalid ReportTabType: {tabType}");
                }
            }
        }

        return reportId;
    }

    /// <summary>
    /// Keeps rows with no modification type or marked Modified or Deleted, so only rows marked New
    /// are excluded.
    /// </summary>
    private string GetFilterPredicateInitial()
    {
        return $"[ModificationType] IS NULL OR [ModificationType]={(int)SimpleReportModificationTypes.Modified} OR [ModificationType]={(int)SimpleReportModificationTypes.Deleted}";
    }

    /// <summary>
    /// Builds an OR of the selected modification types from JSON such as
    /// {"Add":true,"Modify":false,"Remove":true}. That example yields
    /// "[ModificationType]=&lt;New&gt; OR [ModificationType]=&lt;Deleted&gt;" with the enum's
    /// integer values. If no flag is set, the result is an empty string, the same value the listing
    /// sends for tabs without a filter.
    /// </summary>
    private string GetFilterPredicateModificationFilters(string modificationFilters)
    {
        var conditions = new List<string>();
        var filterParams = JsonConvert.DeserializeObject<SimpleReportModificationFilters>(modificationFilters);

        if (filterParams.Add)
        {
            conditions.Add($"[ModificationType]={(int)SimpleReportModificationTypes.New}");
        }

        if (filterParams.Modify)
        {
            conditions.Add($"[ModificationType]={(int)SimpleReportModificationTypes.Modified}");
        }

        if (filterParams.Remove)
        {
            conditions.Add($"[ModificationType]={(int)SimpleReportModificationTypes.Deleted}");
        }

        return string.Join(" OR ", conditions);
    }

    [HttpPut("Data/Import/Execute/{dataContainerTypeId}/{dataContainerId}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    public async Task<IActionResult> ImportExcelUploadToEditReportContainer(int dataContainerTypeId, int dataContainerId, ImportExcelUploadToEditReportContainerInput options)
    {
        // SelectedColumns is materialized once into a list before it is handed to the service.
        var selectedColumns = options.SelectedColumns.ToList();

        var result = await _reportService.ImportExcelUploadToEditReportContainerService(dataContainerTypeId, dataContainerId, options.ImportedHashId, selectedColumns, options.DisplayedName);
        // The completion time is stamped here after the service returns, as UTC Unix seconds; the
        // cast gives a zero offset.
        result.EndProcessingTimestamp = ((DateTimeOffset)DateTime.UtcNow).ToUnixTimeSeconds();

        return Ok(result);
    }

    [HttpGet("Transformation/GetSimpleReportTransformationTargetTableUpdateStatus/{definitionId}")]
    [Authorize]
    [AuthorizedBy("Superadmin vagy szakterületi user használhatja")]
    public async Task<IActionResult> GetSimpleReportTransformationTargetTableUpdateStatus(int definitionId)
    {
        // Access is checked on the container whose update status is requested.
        bool authorized = await AuthorizedBySuperadminOrSpecialtyUser(definitionId);

        if (authorized)
        {
            var status = await _transformationService.GetSimpleReportTransformationTargetTableUpdateStatusAsync(definitionId);
            return Ok(status).PreventCamelCase();
        }
        else
        {
            return Forbid();
        }
    }

    [HttpPost("Transformation/SimpleReportTransformationTargetTable/Update")]
    [Authorize]
    [AuthorizedBy("SuperAdmin vagy szakterületi user használhatja")]
    public async Task<IActionResult> SimpleReportTransformationTargetTableUpdate(SimpleReportTransformationTargetTableUpdateCommand command)
    {
        // For non-admins, a new command is filled with only the tables whose TargetDataContainerId
        // the caller is a specialty user of; others are dropped silently. For example, three
        // tables with access to one queues just that one. Forbid comes only when none remain.
        SimpleReportTransformationTargetTableUpdateCommand authorizedCommand = new SimpleReportTransformationTargetTableUpdateCommand();
        authorizedCommand.Tables = new List<SimpleReportTransformationTargetTableUpdateCommandTable>();

        var authorizationResultAllDataContainersAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");
        if (authorizationResultAllDataContainersAdmin.Succeeded == false)
        {
            foreach (var table in command.Tables)
            {
                bool isTableAuthorized = await _specialtyService.IsSpecialtyUserAsync(table.TargetDataContainerId);
                if (isTableAuthorized)
                {
                    authorizedCommand.Tables.Add(table);
                }
            }

            if (authorizedCommand.Tables.Count == 0)
            {
                return Forbid();
            }
        }
        else
        {
            // Admins bypass the per-table check and the incoming table list is used as is.
            authorizedCommand.Tables = command.Tables;
        }

        var newSimpleReportTransformationTargetTableUpdateIds = await _transformationService.AddSimpleReportTransformationTargetTableUpdateAsync(authorizedCommand);
        return Ok(newSimpleReportTransformationTargetTableUpdateIds);
    }

    [HttpGet("Transformation/SimpleReportTransformationLogs/{dataContainerId}")]
    [Authorize]
    [AuthorizedBy("SuperAdmin vagy szakterületi user használhatja")]
    public async Task<IActionResult> GetSimpleReportTransformationLogs(int dataContainerId)
    {
        // Same rule as AuthorizedBySuperadminOrSpecialtyUser, written inline.
        var authorizationResultAllDataContainersAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");
        if (authorizationResultAllDataContainersAdmin.Succeeded == false)
        {
            var isSpecialtyUser = await _specialtyService.IsSpecialtyUserAsync(dataContainerId);
            if (isSpecialtyUser == false)
            {
                return Forbid();
            }
        }

        var simpleReportTransformationLogs = await _transformationService.GetSimpleReportTransformationLogsAsync(dataContainerId);
        return Ok(simpleReportTransformationLogs).PreventCamelCase();
    }


    [HttpPost("Data/Import/{dataContainerType}/Upload")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    [AuthorizationTodo("A korlátozás miatt a frontendet meg kell vizsgálni.")]
    public async Task<IActionResult> PostUpload(DataContainerType dataContainerType)
    {
        // Only SourceData gets past this check; Report and CorrectionTable, though listed in
        // AllowedDataContainers, throw DataContainerDataValidationException here.
        if (dataContainerType != DataContainerType.SourceData)
        {
            throw new DataContainerDataValidationException("Import to data service not allowed");
        }

        // A new UploadFileService is built per request around this controller, the import service
        // and the shared allowed-type list.
        IUploadFileService fileService = new UploadFileService(this, _sourceDataImportService, AllowedDataContainers);
        return await fileService.ProcessUpload(dataContainerType);
    }

    [HttpDelete("Data/InvalidRow/{reportId}/{modificationRowId}")]
    [AuthorizeReportAdminSpecialtyOwnerSpecialtyReferent(false)]
    public async Task<IActionResult> RemoveInvalidDataRowAsync(int reportId, int modificationRowId)
    {
        try
        {
            // Same contract as the other row actions: ReportModifyDataRowException maps to 400.
            await _reportService.RemoveInvalidDataRowAsync(reportId, modificationRowId);
            return Ok();
        }
        catch (ReportModifyDataRowException ex)
        {
            return BadRequest(ex);
        }
    }

    /// <summary>
    /// A static array shared by all instances; in this controller it is read only by PostUpload,
    /// which passes it to UploadFileService.
    /// </summary>
    private static readonly DataContainerType[] AllowedDataContainers =
    {
        DataContainerType.Report,
        DataContainerType.SourceData,
        DataContainerType.CorrectionTable
    };
}
