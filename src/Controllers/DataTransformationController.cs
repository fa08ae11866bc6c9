using AppFrm.Core.Web.EndpointValidation;
using ElnoVel.SourceData.MasterData;
using ElnoVel.SourceData.Specialty;
using ElnoVel.SourceData.Transformation;
using ElnoVel.SourceData.Transformation.DTOs;
using ElnoVel.SourceData.Transformation.Exceptions;
using ElnoVel.SourceData.Transformation.Steps.ComputedColumn;
using ElnoVel.SourceData.Transformation.Steps.ExtractColumns;
using ElnoVel.SourceData.Transformation.Steps.FilterRows;
using ElnoVel.SourceData.Transformation.Steps.RawSql;
using ElnoVel.SourceData.Transformation.Steps.SelectColumns;
using ElnoVel.SourceData.Web.Extensions;
using ElnoVel.SourceData.Transformation.Steps.GroupBy;
using ElnoVel.SourceData.Transformation.Steps.Merge;
using ElnoVel.SourceData.Transformation.Steps.TableMerge;
using ElnoVel.SourceData.Transformation.Steps.Union;
using ElnoVel.SourceData.Transformation.Steps.SimpleReport;
using ElnoVel.SourceData.Transformation.Steps.StoreToDataContainer;
using ElnoVel.SourceData.Transformation.Steps.Custom;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace ElnoVel.Controllers;

/// <summary>
/// [ApiController] makes ASP.NET Core infer [FromBody] for the complex command parameters below. It
/// also answers with an automatic 400 when model binding or validation fails, before the action
/// body runs, which is why no action inspects ModelState.
/// </summary>
[ApiController]
[Route("api/SourceData")]
public class DataTransformationController : ControllerBase
{
    /// <summary>
    /// Does all the transformation work; the controller adds no processing of its own around the
    /// values it returns besides choosing the HTTP result.
    /// </summary>
    private readonly ITransformationService _transformationService;
    /// <summary>
    /// Consulted only by the two update-status endpoints, as the fallback when the caller fails the
    /// admin policy.
    /// </summary>
    private readonly ISpecialtyService _specialtyService;
    /// <summary>
    /// Used only in the catch blocks of the three result and preview actions, so exceptions
    /// swallowed there are still recorded server-side even though the client receives a 200.
    /// </summary>
    private readonly ILogger<DataTransformationController> _logger;
    /// <summary>
    /// Lets the status endpoints evaluate the admin policy in code, so a failure can fall through
    /// to the specialty check instead of ending the request as the attribute form of the policy
    /// would.
    /// </summary>
    private readonly IAuthorizationService _authorizationService;

    /// <summary>
    /// All four dependencies are injected and stored as given, with no null checks; parameter order
    /// differs from field order but each is assigned by name.
    /// </summary>
    public DataTransformationController(ITransformationService transformationService, ILogger<DataTransformationController> logger, ISpecialtyService specialtyService, IAuthorizationService authorizationService)
    {
        _transformationService = transformationService;
        _logger = logger;
        _specialtyService = specialtyService;
        _authorizationService = authorizationService;
    }

    /// <summary>
    /// Ellenőrzi, hogy a jelenlegi felhasználó szuperadmin, vagy a dataContainerId által meghatározott szakterületi user-e.
    /// </summary>
    private async Task<bool> AuthorizedBySuperadminOrSpecialtyUser(int? dataContainerId)
    {
        // Starts as denied; only one of the two checks below can switch it to true.
        var authorized = false;

        // Evaluates against the current User principal the same permission policy that the other
        // endpoints declare by attribute.
        var authorizeAsyncResult = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");
        // When the admin policy passes, the specialty lookup is skipped entirely, so an admin is
        // authorized for any id without the id being looked up.
        if (authorizeAsyncResult.Succeeded)
        {
            authorized = true;
        }
        else
        {
            // The id is forwarded unchanged to the specialty service together with the literal
            // false; the decision for non-admins rests entirely on what this call returns.
            var isSpecialtyUser = await _specialtyService.IsSpecialtyUserAsync(dataContainerId, false);
            if (isSpecialtyUser)
            {
                authorized = true;
            }
        }

        // Example: a non-admin for whom IsSpecialtyUserAsync(12, false) returns true gets true for
        // id 12; for any id where it returns false the caller is refused.
        return authorized;
    }

    /// <summary>
    /// Returns the service result through plain Ok, without the PreventCamelCase call that many
    /// read endpoints below add.
    /// </summary>
    [HttpGet("Transformation")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetAllTransformation()
    {
        var result = await _transformationService.GetAllTransformationAsync();
        return Ok(result);
    }

    /// <summary>
    /// A second list endpoint backed by a different service method, ListTransformationsAsync; keep
    /// it distinct from GetAllTransformation when changing either.
    /// </summary>
    [HttpGet("ListTransformations")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ListTransformations()
    {
        var result = await _transformationService.ListTransformationsAsync();
        return Ok(result);
    }

    /// <summary>
    /// transformationId comes from the route and is not checked here; an unknown id yields whatever
    /// the service returns or throws, and there is no try/catch in this action.
    /// </summary>
    [HttpGet("Transformation/{transformationId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformation(int transformationId)
    {
        var result = await _transformationService.GetTransformationAsync(transformationId);
        return Ok(result);
    }

    /// <summary>
    /// Name-uniqueness probe: the service's answer travels in a 200 body, so a taken name is
    /// reported by the body, not by the status code.
    /// </summary>
    [HttpGet("Transformation/Exists/{transformationName}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationExists(string transformationName)
    {
        var result = await _transformationService.GetTransformationExistsAsync(transformationName);
        return Ok(result);
    }

    /// <summary>
    /// Same probe with transformationId added, passed to GetTransformationExistsExceptThisAsync;
    /// both values come from required route segments.
    /// </summary>
    [HttpGet("Transformation/Exists/{transformationName}/{transformationId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationExistsExceptThis(string transformationName, int transformationId)
    {
        var result = await _transformationService.GetTransformationExistsExceptThisAsync(transformationName, transformationId);
        return Ok(result);
    }

    /// <summary>
    /// Passes null for both trailing arguments, in the positions where the preview endpoints below
    /// pass stepId and rowCountLimit.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/Result")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationResultAsync(int transformationId)
    {
        // Any exception, not only validation errors, is caught, so a failing run still answers 200
        // with Succeeded false; callers must read Succeeded rather than the HTTP status.
        try
        {
            var result = await _transformationService.GetTransformationResultAsync(transformationId, null, null);
            return Ok(result).PreventCamelCase();
        }
        catch (Exception ex)
        {
            // Logged before the response is built so the exception object, with its stack trace,
            // is kept server-side; the client only sees ex.Message.
            _logger.LogError(ex, $"Error during generating result in GetTransformationResultAsync");
            // DataTable is set to null and ErrorMessages holds a single entry, the top-level
            // exception message; inner exception messages are not added.
            var resultObj = new TransformationStepRunnerResult()
            {
                DataTable = null,
                Succeeded = false,
                ErrorMessages = new()
                {
                    ex.Message
                }
            };
            // The failure body goes through PreventCamelCase like the success body, so both leave
            // through the same formatting call.
            return Ok(resultObj).PreventCamelCase();
        }
    }

    /// <summary>
    /// rowCountLimit is not in the route template, so it binds from the query string, for example
    /// ?rowCountLimit=100; when omitted it is null and the service receives null.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/PreviewResult")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationPreviewResultAsync(int transformationId, int? rowCountLimit)
    {
        try
        {
            // stepId is passed as null here; the overload below supplies a concrete step id from
            // its route.
            var result = await _transformationService.GetTransformationPreviewResultAsync(transformationId, null, rowCountLimit);
            return Ok(result).PreventCamelCase();
        }
        catch (Exception ex)
        {
            // Same catch-all shape as the full-result action: log, then return 200 with a
            // single-message failure result.
            _logger.LogError(ex, $"Error during generating result in GetTransformationPreviewResultAsync");
            var resultObj = new TransformationStepRunnerResult()
            {
                DataTable = null,
                Succeeded = false,
                ErrorMessages = new()
                {
                    ex.Message
                }
            };
            return Ok(resultObj).PreventCamelCase();
        }
    }

    /// <summary>
    /// Shares its C# name with the action above and is told apart by the extra {stepId} segment.
    /// That segment is required by the template and a value that cannot bind is answered with 400
    /// by [ApiController], so stepId has a value whenever this body runs despite its nullable type.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/PreviewResult/{stepId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationPreviewResultAsync(int transformationId, int? stepId, int? rowCountLimit) 
    {
        try
        {
            // rowCountLimit again comes from the query string; only stepId differs from the call
            // in the overload above.
            var result = await _transformationService.GetTransformationPreviewResultAsync(transformationId, stepId, rowCountLimit);
            return Ok(result).PreventCamelCase();
        }
        catch(Exception ex)
        {
            // This log message does not name the action, so the logged exception's stack trace is
            // what tells it apart from the other preview action.
            _logger.LogError(ex, $"Error during generating preview result");
            var resultObj = new TransformationStepRunnerResult()
            {
                DataTable = null,
                Succeeded = false,
                ErrorMessages = new()
                {
                    ex.Message
                }
            };
            return Ok(resultObj).PreventCamelCase();
        }
    }

    /// <summary>
    /// Both ids are required route ints, so there is no null path; unlike the preview endpoints
    /// this action has no catch, and service exceptions leave the action.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/DataTableDefinitionBeforeStep/{stepId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetDataTableDefintionBeforeTransformationStepAsync(int transformationId, int stepId)
    {
        var result = await _transformationService.GetDataTableDefintionBeforeTransformationStepAsync(transformationId, stepId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Passes null as the step id, in the same position where the overload below passes stepId.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/DataTableDefinition")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetDataTableDefintionForTransformationStepAsync(int transformationId)
    {
        var result = await _transformationService.GetDataTableDefinitionForTransformationStepAsync(transformationId, null);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Overload selected by the DataTableDefinitionForStep literal segment; stepId is a
    /// non-nullable int here and is forwarded as is.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/DataTableDefinitionForStep/{stepId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetDataTableDefintionForTransformationStepAsync(int transformationId, int stepId)
    {
        var result = await _transformationService.GetDataTableDefinitionForTransformationStepAsync(transformationId, stepId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// dataSourceType binds from the route, and ASP.NET Core accepts either the enum member name or
    /// its numeric value. The two ids are optional query values passed through untouched; the
    /// controller does not check that either is present or which one matches dataSourceType.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/DataTableDefinitionForMergeSecondDataSource/{dataSourceType}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetDataTableDefintionForMergeSecondDataSourceAsync(int transformationId, DataTransformationDataSourceType dataSourceType, [FromQuery] int? dataSourceDataContainerId, [FromQuery] int? dataSourceTransformationId)
    {
        // transformationId is forwarded alongside the second source's ids, so the service receives
        // both the transformation and the source being merged in.
        var result = await _transformationService.BuildDataTableDefinitionForDataSource(transformationId, dataSourceType, dataSourceDataContainerId, dataSourceTransformationId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// The command is read from the body by [ApiController] inference; there is no catch, so
    /// validation exceptions from AddTransformationAsync leave the action.
    /// </summary>
    [HttpPost("Transformation")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> CreateTransformation(AddTransformationCommand dataTransformationDto)
    {
        var result = await _transformationService.AddTransformationAsync(dataTransformationDto);
        return Ok(result);
    }

    /// <summary>
    /// Shares the C# name UpdateTransformationGroup with the group-update action further down. Both
    /// are PUTs told apart only by route (Transformation here, Transformation/Group there) and by
    /// parameter type, so keep the routes distinct when changing either.
    /// </summary>
    [HttpPut("Transformation")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> UpdateTransformationGroup(ModifyTransformationNameCommand dataTransformationDto)
    {
        // Returns an empty 200; nothing from the service is surfaced.
        await _transformationService.ModifyDataTransformationNameAsync(dataTransformationDto);
        return Ok();
    }

    /// <summary>
    /// Source steps have only this modify endpoint in the controller, keyed by transformationId in
    /// the route with the step details in the body.
    /// </summary>
    [HttpPut("Transformation/{transformationId}/Step/Source")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> UpdateTransformationStepSource(int transformationId, ModifySourceTransformationStepCommand dataTransformationStepSourceDto)
    {
        // Only TransformationValidationException becomes a 400 carrying its message as the body;
        // any other exception escapes the action.
        try {
            await _transformationService.ModifySourceStepAsync(transformationId, dataTransformationStepSourceDto);
            return Ok();
        } 
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Add endpoints return the new step's id from the service in the 200 body, while the matching
    /// PUT on the same route returns an empty 200.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/SelectColumns")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepSelectColumns(int transformationId, AddSelectColumnsStepCommand dataTransformationStepDto)
    {
        try
        {
            var transformationStepId = await _transformationService.AddSelectColumnsStepAsync(transformationId, dataTransformationStepDto);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// POST and PUT share the Step/SelectColumns route template; the HTTP verb alone picks add or
    /// modify.
    /// </summary>
    [HttpPut("Transformation/{transformationId}/Step/SelectColumns")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> UpdateTransformationStepSelectColumns(int transformationId, ModifySelectColumnsStepCommand command)
    {
        try
        {
            // Must stay awaited even though the method name lacks the Async suffix: without the
            // await, an exception from the returned task would not reach the catch below.
            await _transformationService.ModifySelectColumnsStep(transformationId, command);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Same add pattern as SelectColumns: the command comes from the body, the step id comes back
    /// from the service, and validation failures become 400.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/GroupBy")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepGroupBy(int transformationId, AddGroupByStepCommand dataTransformationStepDto)
    {
        try
        {
            var transformationStepId = await _transformationService.AddGroupByStepAsync(transformationId, dataTransformationStepDto);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("Transformation/{transformationId}/Step/GroupBy")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> UpdateTransformationStepGroupBy(int transformationId, ModifyGroupByStepCommand dataTransformationStepDto)
    {
        try {
            // The modify counterpart returns no id; the step being modified is identified only by
            // what the command carries plus the route's transformationId.
            await _transformationService.ModifyGroupByStepAsync(transformationId, dataTransformationStepDto);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Merge and TableMerge are separate step types with separate commands and service methods; the
    /// conversion endpoint near the end of this controller is named for turning Merge and
    /// ExtractColumns steps into TableMerge steps.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/Merge")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepMerge(int transformationId, AddMergeStepCommand dataTransformationStepDto)
    {
        try
        {
            var transformationStepId = await _transformationService.AddMergeStepAsync(transformationId, dataTransformationStepDto);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("Transformation/{transformationId}/Step/Merge")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ModifyTransformationStepMerge(int transformationId, ModifyMergeStepCommand dataTransformationStepDto)
    {
        try {
            await _transformationService.ModifyMergeStepAsync(transformationId, dataTransformationStepDto);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Same add pattern with AddTableMergeStepCommand; the returned id is whatever
    /// AddTableMergeStepAsync yields.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/TableMerge")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepTableMerge(int transformationId, AddTableMergeStepCommand dataTransformationStepDto)
    {
        try
        {
            var transformationStepId = await _transformationService.AddTableMergeStepAsync(transformationId, dataTransformationStepDto);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("Transformation/{transformationId}/Step/TableMerge")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ModifyTransformationStepTableMerge(int transformationId, ModifyTableMergeStepCommand dataTransformationStepDto)
    {
        try
        {
            await _transformationService.ModifyTableMergeStepAsync(transformationId, dataTransformationStepDto);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Union follows the same add contract: step id in a 200 body, or a 400 with the validation
    /// message.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/Union")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepUnion(int transformationId, AddUnionStepCommand command)
    {
        try
        {
            var transformationStepId = await _transformationService.AddUnionStepAsync(transformationId, command);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("Transformation/{transformationId}/Step/Union")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ModifyTransformationStepUnion(int transformationId, ModifyUnionStepCommand command)
    {
        try
        {
            await _transformationService.ModifyUnionStepAsync(transformationId, command);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// The filter expression can be checked separately through ValidateFilterRowsExpression below;
    /// this action only adds the step and maps validation exceptions to 400.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/FilterRows")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepFilterRows(int transformationId, AddFilterRowsStepCommand command)
    {
        try
        {
            var transformationStepId = await _transformationService.AddFilterRowsStepAsync(transformationId, command);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("Transformation/{transformationId}/Step/FilterRows")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ModifyTransformationStepFilterRows(int transformationId, ModifyFilterRowsStepCommand command)
    {
        try
        {
            await _transformationService.ModifyFilterRowsStepAsync(transformationId, command);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Validation endpoint with no transformationId in the route: the service's validation result
    /// goes back in a 200 body, so callers inspect the body instead of expecting a 400.
    /// </summary>
    [HttpPost("Transformation/ValidateFilterRowsExpression")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ValidateFilterRowsExpression(ValidateFilterRowsExpression dataTransformationValidateExpression)
    {
        var result = await _transformationService.ValidateFilterRowsExpressionAsync(dataTransformationValidateExpression);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Computed-column counterpart of the filter validation above; it also has no try/catch, so
    /// exceptions from the service leave the action.
    /// </summary>
    [HttpPost("Transformation/ValidateComputedColumnExpression")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ValidateComputedColumnExpression(ValidateComputedColumnExpression dataTransformationValidateExpression)
    {
        var result = await _transformationService.ValidateComputedColumnExpressionAsync(dataTransformationValidateExpression);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// The body type is AddComputedColumnStep, without a Command suffix, but it is bound and
    /// handled exactly like the other add commands.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/ComputedColumn")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepComputedColumn(int transformationId, AddComputedColumnStep dataTransformationStepDto)
    {
        try
        {
            var transformationStepId = await _transformationService.AddComputedColumnStepAsync(transformationId, dataTransformationStepDto);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("Transformation/{transformationId}/Step/ComputedColumn")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ModifyTransformationStepComputedColumn(int transformationId, ModifyComputedColumnStep dataTransformationStepDto)
    {
        try
        {
            // ModifyComputedColumnStep is the body type; an empty 200 means the service accepted
            // the change.
            await _transformationService.ModifyComputedColumnStepAsync(transformationId, dataTransformationStepDto);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// The Obsolete attribute does not unregister the action: the route and policy still apply, and
    /// requests still reach AddSimpleReportStepAsync.
    /// </summary>
    [Obsolete("Sql serveres adattranszformáció futtatás miatt a SimpleReport lépés nem támogatott.")]
    [HttpPost("Transformation/{transformationId}/Step/SimpleReport")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepSimpleReport(int transformationId, AddSimpleReportStepCommand command)
    {
        try
        {
            var transformationStepId = await _transformationService.AddSimpleReportStepAsync(transformationId, command);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Obsolete in the same way as the add action; the PUT route stays active and calls
    /// ModifySimpleReportStepAsync.
    /// </summary>
    [Obsolete("Sql serveres adattranszformáció futtatás miatt a SimpleReport lépés nem támogatott.")]
    [HttpPut("Transformation/{transformationId}/Step/SimpleReport")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ModifyTransformationStepSimpleReport(int transformationId, ModifySimpleReportStepCommand command)
    {
        try
        {
            await _transformationService.ModifySimpleReportStepAsync(transformationId, command);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// The service method is AddExtractColumnStepAsync, singular Column, while the route and body
    /// type say ExtractColumns.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/ExtractColumns")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepExtractColumns(int transformationId, AddExtractColumnsStep dataTransformationStepDto)
    {
        try
        {
            var transformationStepId = await _transformationService.AddExtractColumnStepAsync(transformationId, dataTransformationStepDto);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("Transformation/{transformationId}/Step/ExtractColumns")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> UpdateTransformationStepExtractColumns(int transformationId, ModifyExtractColumnsStep dataTransformationStepDto)
    {
        try
        {
            await _transformationService.ModifyExtractColumnStepAsync(transformationId, dataTransformationStepDto);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Both ids are required route ints; the step is removed by the service with its transformation
    /// id, and an empty 200 is returned.
    /// </summary>
    [HttpDelete("Transformation/{transformationId}/Step/{transformationStepId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> Delete(int transformationId, int transformationStepId)
    {
        await _transformationService.RemoveDataTransformationStepAsync(transformationId, transformationStepId);
        return Ok();
    }

    /// <summary>
    /// Deletes a whole transformation; there is no catch, so failures from
    /// RemoveTransformationAsync escape the action.
    /// </summary>
    [HttpDelete("Transformation/{transformationId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> DeleteTransformation(int transformationId)
    {
        await _transformationService.RemoveTransformationAsync(transformationId);
        return Ok();
    }

    /// <summary>
    /// The route carries no id, so any target of the colour change must come from the command body.
    /// </summary>
    [HttpPut("Transformation/ModifyBackgroundColor")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> UpdateTransformationBackgroundColor([FromBody] ModifyTransformationBackgroundColorCommand command)
    {
        await _transformationService.ModifyTransformationBackgroundColorAsync(command);
        return Ok();
    }

    /// <summary>
    /// Reorders transformations from the body command; the route has no ids, and the returned 200
    /// is empty.
    /// </summary>
    [HttpPut("Transformation/Reorder")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ReorderTransformations([FromBody] ReorderTransformationsCommand command)
    {
        await _transformationService.ReorderTransformationsAsync(command);
        return Ok();
    }

    /// <summary>
    /// Reorder within a group, distinct from the top-level reorder above by its
    /// Group/ReorderInGroup path and command type.
    /// </summary>
    [HttpPut("Transformation/Group/ReorderInGroup")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ReorderTransformationInGroup([FromBody] ReorderTransformationInGroupCommand command)
    {
        await _transformationService.ReorderTransformationInGroupAsync(command);
        return Ok();
    }

    /// <summary>
    /// Group list goes through PreventCamelCase, unlike the transformation list endpoints near the
    /// top.
    /// </summary>
    [HttpGet("Transformation/Group")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationGroups()
    {
        var result = await _transformationService.GetAllDataTransformationGroupsAsync();
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// The route lists groupName before groupId while the parameters are declared the other way;
    /// binding is by name, so signature order does not matter, and the service receives (groupName,
    /// groupId).
    /// </summary>
    [HttpGet("Transformation/Group/Exists/{groupName}/{groupId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationGroupExists(int groupId, string groupName)
    {
        var result = await _transformationService.DataTransformationGroupExistsAsync(groupName, groupId);
        return Ok(result);
    }

    /// <summary>
    /// Returns whatever AddDataTransformationGroupAsync yields in the 200 body.
    /// </summary>
    [HttpPost("Transformation/Group")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationGroup([FromBody] AddTransformationGroupCommand command)
    {
        var result = await _transformationService.AddDataTransformationGroupAsync(command);
        return Ok(result);
    }

    /// <summary>
    /// Same C# name as the rename action near the top; this one is bound to Transformation/Group
    /// and takes ModifyTransformationGroupCommand.
    /// </summary>
    [HttpPut("Transformation/Group")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> UpdateTransformationGroup([FromBody] ModifyTransformationGroupCommand command)
    {
        await _transformationService.ModifyDataTransformationGroupAsync(command);
        return Ok();
    }

    /// <summary>
    /// groupId is a required route int; there is no catch, so the service's response to a non-empty
    /// or unknown group reaches the client as an unhandled exception or a plain 200.
    /// </summary>
    [HttpDelete("Transformation/Group/{groupId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> DeleteTransformationGroup(int groupId)
    {
        await _transformationService.RemoveDataTransformationGroupAsync(groupId);
        return Ok();
    }

    /// <summary>
    /// Group reorder is separate from transformation reorder; each has its own command and service
    /// method.
    /// </summary>
    [HttpPut("Transformation/Group/Reorder")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ReorderTransformationGroups([FromBody] ReorderTransformationGroupsCommand command)
    {
        await _transformationService.ReorderDataTransformationGroupsAsync(command);
        return Ok();
    }

    /// <summary>
    /// Both ids come from the route and no body is read; the action returns an empty 200 after
    /// SetTransformationGroupAsync completes.
    /// </summary>
    [HttpPut("Transformation/SetGroup/{transformationId}/{newTransformationGroupId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> SetTransformationGroup(int transformationId, int newTransformationGroupId)
    {
        await _transformationService.SetTransformationGroupAsync(transformationId, newTransformationGroupId);
        return Ok();
    }
    /// <summary>
    /// Lists the steps of one transformation; the response goes through PreventCamelCase.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/Step")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationSteps(int transformationId)
    {
        var result = await _transformationService.GetTransformationStepsAsync(transformationId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Step/{stepId} also matches the literal step-type routes above only for other verbs; GET here
    /// with a numeric stepId returns one step.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/Step/{stepId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationStep(int transformationId, int stepId)
    {
        var result = await _transformationService.GetTransformationStepAsync(transformationId, stepId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// URL order is stepId, getPreviousStep, columnDisplayedName, then columnPrefix. columnPrefix
    /// is optional in the template and is null when the last segment is omitted; getPreviousStep
    /// must parse as a bool, for example true or false.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/Step/{stepId}/FilterList/{getPreviousStep}/{columnDisplayedName}/{columnPrefix?}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetFilterListForTransformationColumn(int transformationId, int stepId, string columnDisplayedName, string columnPrefix, bool getPreviousStep)
    {
        // Arguments are forwarded in the service's order, which differs from the URL order; keep
        // names and positions aligned if either changes.
        var result = await _transformationService.GetFilterListForTransformationColumn(transformationId, stepId, columnDisplayedName, columnPrefix, getPreviousStep);
        return Ok(result);
    }

    /// <summary>
    /// Same add pattern for storing into a data container; the new step id comes back in the body.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/StoreToDataContainer")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepStoreToDataContainer(int transformationId, AddStoreToDataContainerStepCommand dataTransformationStepDto)
    {
        try
        {
            var transformationStepId = await _transformationService.AddStoreToDataContainerStepAsync(transformationId, dataTransformationStepDto);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("Transformation/{transformationId}/Step/StoreToDataContainer")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> UpdateTransformationStepStoreToDataContainer(int transformationId, ModifyStoreToDataContainerStepCommand dataTransformationStepDto)
    {
        try
        {
            await _transformationService.ModifyStoreToDataContainerStepAsync(transformationId, dataTransformationStepDto);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// The extra literal segment GetAllEnabledDataContainerForStore keeps this route distinct from
    /// Step/{stepId}, which has one segment fewer.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/Step/GetAllEnabledDataContainerForStore/{stepId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetAllEnabledDataContainerForStore(int transformationId, int stepId)
    {
        var result = await _transformationService.GetAllEnabledDataContainerForStoreAsync(transformationId, stepId);
        return Ok(result);
    }

    /// <summary>
    /// [Authorize] without a policy only requires an authenticated user; the permission decision is
    /// made in the action body.
    /// </summary>
    [HttpGet("Transformation/GetTransformationTargetTableUpdateStatus/{definitionId}")]
    [Authorize]
    [AuthorizedBy("SuperAdmin vagy szakterületi user használhatja")]
    public async Task<IActionResult> GetTransformationTargetTableUpdateStatus(int definitionId)
    {
        // definitionId is passed as the data-container id to the shared check, so the specialty
        // decision is made against that id.
        var authorized = await AuthorizedBySuperadminOrSpecialtyUser(definitionId);
        if (!authorized)
        {
            // Forbid lets the authentication handler produce the denial response instead of a
            // body, and the service is not called.
            return Forbid();
        }

        // Reached only after authorization succeeds; the status object goes through
        // PreventCamelCase.
        var dataTransformationTargetTableUpdateStatus = await _transformationService.GetTransformationTargetTableUpdateStatus(definitionId);
        return Ok(dataTransformationTargetTableUpdateStatus).PreventCamelCase();
    }

    /// <summary>
    /// Unlike the status endpoint above, starting the update requires the admin policy; the
    /// service's return value goes back in the body.
    /// </summary>
    [HttpPost("Transformation/TransformationTargetTable/Update")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> TransformationTargetTableUpdate(TransformationTargetTableUpdateCommand command)
    {
        var result = await _transformationService.AddTransformationTargetTableUpdate(command);
        return Ok(result);
    }

    /// <summary>
    /// Keyed by the target data container id rather than a transformation id, and forwarded to
    /// CancelTransformationForDataContainerAsync.
    /// </summary>
    [HttpPost("Transformation/TransformationTargetTable/Cancel/{targetDataContainerId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> CancelTransformationAsync(int targetDataContainerId)
    {
        await _transformationService.CancelTransformationForDataContainerAsync(targetDataContainerId);
        return Ok();
    }

    [HttpPost("Transformation/MasterDataContainer/Update")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> TransformationMasterDataContainerUpdate(MasterDataContainerUpdateCommand command)
    {
        // The value returned by AddMasterDataContainerUpdate, held in a variable named guid, is
        // sent back in the 200 body.
        var guid = await _transformationService.AddMasterDataContainerUpdate(command);
        return Ok(guid);
    }

    [HttpGet("Transformation/MasterDataContainerUpdateStatus/{masterDataContainerId}")]
    [Authorize]
    [AuthorizedBy("SuperAdmin és szakterületi user használhatja ezt a végpontot.")]
    public async Task<IActionResult> GetMasterDataContainerUpdateStatus(int masterDataContainerId)
    {
        // Repeats inline the two-stage check of AuthorizedBySuperadminOrSpecialtyUser: admin
        // policy first, specialty lookup only if that fails.
        var authorizeAsyncResult = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");
        var authResult = authorizeAsyncResult.Succeeded;
        if (!authResult)
        {
            // masterDataContainerId goes to the specialty service as the container id, with the
            // same false flag as in the helper.
            var isSpecialtyUser = await _specialtyService.IsSpecialtyUserAsync(masterDataContainerId, false);
            if (isSpecialtyUser)
            {
                authResult = true;
            }
        }

        // Both branches end the request: status data on success, Forbid otherwise, with the
        // service untouched in the second case.
        if (authResult)
        {
            var dataTransformationMasterDataContainerUpdateStatus =
                await _transformationService.GetMasterDataContainerUpdateStatus(masterDataContainerId);
            return Ok(dataTransformationMasterDataContainerUpdateStatus).PreventCamelCase();
        }
        else
        {
            return Forbid();
        }
    }

    /// <summary>
    /// Logs by data container id, as opposed to the next endpoint, which looks them up by
    /// transformation id.
    /// </summary>
    [HttpGet("Transformation/DataTransformationLogs/{dataContainerId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetDataTransformationLogs(int dataContainerId)
    {
        var result = await _transformationService.GetDataTransformationLogsAsync(dataContainerId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Same log response path as above, keyed by transformationId and going through
    /// PreventCamelCase.
    /// </summary>
    [HttpGet("Transformation/DataTransformationLogsByTransformationId/{transformationId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetDataTransformationLogsByTransformationId(int transformationId)
    {
        var result = await _transformationService.GetDataTransformationLogsByTransformationIdAsync(transformationId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Master-data-container update logs for a container id; admin policy only, unlike the master
    /// status endpoint.
    /// </summary>
    [HttpGet("Transformation/MasterDataContainerUpdateLogs/{dataContainerId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetMasterDataContainerUpdateLogs(int dataContainerId)
    {
        var result = await _transformationService.GetMasterDataContainerUpdateLogsAsync(dataContainerId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Returns the target data containers that GetTransformationTargetDataContainers reports for
    /// one transformation.
    /// </summary>
    [HttpGet("Transformation/{transformationId}/TargetDataContainers")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationTargetDataContainers(int transformationId)
    {
        var result = await _transformationService.GetTransformationTargetDataContainers(transformationId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Returns the id produced by CloneTransformationAsync; there is no catch, so its failures
    /// escape the action.
    /// </summary>
    [HttpPost("Transformation/Clone")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> CloneTransformation(CloneTransformationCommand dataTransformationDto)
    {
        var transformationId = await _transformationService.CloneTransformationAsync(dataTransformationDto);
        return Ok(transformationId);
    }

    /// <summary>
    /// Takes no input and returns the service's step definitions through PreventCamelCase.
    /// </summary>
    [HttpGet("Transformation/GetStepDefinitions")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTransformationStepDefinitions()
    {
        var result = await _transformationService.GetTransformationStepDefinitions();
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Custom steps follow the same add contract as the built-in step types: step id on success,
    /// 400 on validation failure.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/Custom")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepCustom(int transformationId, AddCustomStepCommand command)
    {
        try
        {
            var transformationStepId = await _transformationService.AddCustomStepAsync(transformationId, command);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("Transformation/{transformationId}/Step/Custom")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ModifyTransformationStepCustom(int transformationId, ModifyCustomStepCommand command)
    {
        try
        {
            await _transformationService.ModifyCustomStepAsync(transformationId, command);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Raw SQL steps are added like the others; the SQL can be checked first through the
    /// CheckRawSql endpoint below.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/RawSql")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> AddTransformationStepRawSql(int transformationId, AddRawSqlStepCommand command)
    {
        try
        {
            var transformationStepId = await _transformationService.AddRawSqlStepAsync(transformationId, command);
            return Ok(transformationStepId);
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("Transformation/{transformationId}/Step/RawSql")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ModifyTransformationStepRawSql(int transformationId, ModifyRawSqlStepCommand command)
    {
        try
        {
            await _transformationService.ModifyRawSqlStepAsync(transformationId, command);
            return Ok();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Only the Expression property of the body command is forwarded; the result, the columns the
    /// service derives from it, goes back through PreventCamelCase, and validation failures become
    /// 400.
    /// </summary>
    [HttpPost("Transformation/{transformationId}/Step/RawSql/CheckRawSql")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTableColumnsFromRawSqlSelectResult(ValidateRawSqlExpression command)
    {
        try
        {
            var result = await _transformationService.GetTableColumnsFromRawSqlSelectResultAsync(command.Expression);
            return Ok(result).PreventCamelCase();
        }
        catch (TransformationValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Read-only call with no parameters; the migration result goes back through PreventCamelCase.
    /// </summary>
    [HttpGet("Transformation/TableMergeMigrationResult")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> GetTableMergeMigrationResult()
    {
        var result = await _transformationService.GetTableMergeMigrationResultAsync();
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Takes no input and returns the result of ValidateTableMergeTransformationsAsync in a 200
    /// body; there is no catch.
    /// </summary>
    [HttpGet("Transformation/ValidateTableMergeTransformations")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ValidateTableMergeTransformations()
    {
        var result = await _transformationService.ValidateTableMergeTransformationsAsync();
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Reached by GET with transformationId from the route; the action calls
    /// ConvertMergeAndExtractColumnsStepsToTableMergeStepsByUserAsync and returns its result.
    /// </summary>
    [HttpGet("Transformation/ConvertMergeAndExtractColumnsStepsToTableMergeSteps/{transformationId}")]
    [Authorize("Permission:dataContainer.allDataContainers.admin")]
    public async Task<IActionResult> ConvertMergeAndExtractColumnsStepsToTableMergeStepsAsync(int transformationId)
    {
        var result = await _transformationService.ConvertMergeAndExtractColumnsStepsToTableMergeStepsByUserAsync(transformationId);
        return Ok(result).PreventCamelCase();
    }
}
