/*
 * Exposes HTTP endpoints under api/SourceData for configuring data cleansings, running one on
 * demand and reviewing the errors it produced. Each action forwards its route values or request
 * body to one injected service and wraps the outcome in a 200 response. Configuration reads and
 * writes go to IDataCleansingService, a manual run goes to IDataCleansingRunnerService, and
 * ISourceDataDefinitionService is used only to check that a container supports cleansing before
 * its cleansings are listed. The controller keeps no state beyond these three services.
 */
using ElnoVel.SourceData.DataCleansings.Configuration;
using ElnoVel.SourceData.DataCleansings.Execution;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Web.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace ElnoVel.Controllers;

/// <summary>
/// Every action here requires the admin permission policy on all data containers, which is set once
/// at class level rather than per action.
/// </summary>
[Route("api/SourceData")]
[ApiController]
[Authorize("Permission:dataContainer.allDataContainers.admin")]
public class DataCleansingController : ControllerBase
{
    /// <summary>
    /// Injected services are held for the controller's lifetime; the constructor stores them
    /// without null checks.
    /// </summary>
    private readonly IDataCleansingService _dataCleansingService;
    private readonly IDataCleansingRunnerService _dataCleansingRunnerService;
    private readonly ISourceDataDefinitionService _sourceDataDefinitionService;
    
    public DataCleansingController(
        IDataCleansingService dataCleansingService,
        ISourceDataDefinitionService sourceDataDefinitionService,
        IDataCleansingRunnerService dataCleansingRunnerService
        )
    {
        _dataCleansingService = dataCleansingService;
        _sourceDataDefinitionService = sourceDataDefinitionService;
        _dataCleansingRunnerService = dataCleansingRunnerService;
    }


    /// <summary>
    /// Read actions pass their result through PreventCamelCase, while the add actions return
    /// Ok(result) without that call.
    /// </summary>
    [HttpGet("DataCleansing/{dataCleansingId}")]
    public async Task<IActionResult> GetDataCleansing(int dataCleansingId)
    {
        var result = await _dataCleansingService.GetDataCleansingAsync(dataCleansingId);
        return Ok(result).PreventCamelCase();
    }

    [HttpGet("DataCleansings/{dataContainerId}")]
    public async Task<IActionResult> GetDataCleansingListAsync(int dataContainerId)
    {
        // Listing is refused with an empty 400 response when the container lacks the DataCleansing
        // operation, and nothing is read from the cleansing service in that case; no other action
        // makes this check.
        bool hasOperation =
            await _sourceDataDefinitionService.HasOperation(dataContainerId, DataContainerOperation.DataCleansing);
        if (!hasOperation)
        {
            return BadRequest();
        }
        
        var result = await _dataCleansingService.GetDataCleansingListAsync(dataContainerId);
        return Ok(result).PreventCamelCase();
    }

    [HttpPost("DataCleansing")]
    public async Task<IActionResult> AddDataCleansing(
        [FromBody] AddDataCleansingCommand command)
    {
        var result = await _dataCleansingService.AddDataCleansingAsync(command);
        return Ok(result);
    }

    /// <summary>
    /// Modify and delete actions return an empty 200; a failure reaches the caller only as an
    /// exception from the service.
    /// </summary>
    [HttpPut("DataCleansing")]
    public async Task<IActionResult> ModifyDataCleansing(
        [FromBody] ModifyDataCleansingCommand command)
    {
        await _dataCleansingService.ModifyDataCleansingAsync(command);
        return Ok();
    }

    [HttpDelete("DataCleansing/{dataCleansingId}")]
    public async Task<IActionResult> DeleteDataCleansing(int dataCleansingId)
    {
        await _dataCleansingService.RemoveDataCleansingAsync(dataCleansingId);
        return Ok();
    }

    [HttpPost("DataCleansingProperty")]
    public async Task<IActionResult> AddDataCleansingProperty(
        [FromBody] AddDataCleansingPropertyCommand command)
    {
        var result = await _dataCleansingService.AddDataCleansingPropertyAsync(command);
        return Ok(result);
    }

    [HttpPut("DataCleansingProperty")]
    public async Task<IActionResult> ModifyDataCleansingProperty(
        [FromBody] ModifyDataCleansingPropertyCommand command)
    {
        await _dataCleansingService.ModifyDataCleansingPropertyAsync(command);
        return Ok();
    }

    [HttpGet("DataCleansing/GetAllEnabledSourceDataContainer")]
    public async Task<IActionResult> GetAllEnabledSourceDataContainer()
    {
        var result = await _dataCleansingService.GetAllEnabledSourceDataContainerAsync();
        return Ok(result).PreventCamelCase();
    }
    
    /// <summary>
    /// ObsoleteAttribute affects only compile-time callers, so this route is still mapped and
    /// reachable over HTTP.
    /// </summary>
    [Obsolete("Nincs használatban. Az adattisztítás csak MS SQL Serverrel támogatott.")]
    [HttpGet("DataCleansingExecutions/{dataCleansingId}")]
    public async Task<IActionResult> GetDataCleansingExecutions(int dataCleansingId)
    {
        var result = await _dataCleansingService.GetDataCleansingExecutionsAsync(dataCleansingId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// Starts a cleansing run in Manually mode through the runner service, although it is bound to
    /// GET, and answers only after the awaited run call completes.
    /// </summary>
    [HttpGet("DataCleansingExecutions/{dataCleansingId}/CleanData")]
    public async Task<IActionResult> CleanData(int dataCleansingId)
    {
        await _dataCleansingRunnerService.CleanDataAsync(dataCleansingId, CleansingRunnerMode.Manually);
        return Ok();
    }

    [Obsolete("Nincs használatban. Az adattisztítás csak MS SQL Serverrel támogatott.")]
    [HttpGet("DataCleansingExecution/{dataCleansingExecutionId}")]
    public async Task<IActionResult> GetDataCleansingExecution(int dataCleansingExecutionId)
    {
        var result = await _dataCleansingService.GetDataCleansingExecutionAsync(dataCleansingExecutionId);
        return Ok(result).PreventCamelCase();
    }

    /// <summary>
    /// This row-based pair and the three-id overload share a service method name but not a route;
    /// the two-segment and three-segment templates keep them apart.
    /// </summary>
    [Obsolete("Nincs használatban, törölhető")]
    [HttpGet("DataCleansingExecutions/SelectRuleAsResult/{rowId}/{ruleId}")]
    public async Task<IActionResult> SelectRuleAsResult(long rowId, int ruleId)
    {
        await _dataCleansingService.SelectRuleAsResultAsync(rowId, ruleId);
        return Ok();
    }
    
    [HttpGet("DataCleansingExecutions/SelectRuleAsResult/{dataCleansingId}/{dataCleansingErrorId}/{dataCleansingRuleId}")]
    public async Task<IActionResult> SelectRuleAsResultAsync(int dataCleansingId, int dataCleansingErrorId, int dataCleansingRuleId)
    {
        await _dataCleansingService.SelectRuleAsResultAsync(dataCleansingId, dataCleansingErrorId, dataCleansingRuleId);
        return Ok();
    }

    [Obsolete("Nincs használatban, törölhető")]
    [HttpGet("DataCleansingExecutions/ClearSelectedRuleAsResult/{rowId}/{ruleId}")]
    public async Task<IActionResult> ClearSelectedRuleAsResult(long rowId, int ruleId)
    {
        await _dataCleansingService.ClearSelectedRuleAsResultAsync(rowId, ruleId);
        return Ok();
    }
    
    [HttpGet("DataCleansingExecutions/ClearSelectedRuleAsResult/{dataCleansingId}/{dataCleansingErrorId}/{dataCleansingRuleId}")]
    public async Task<IActionResult> ClearSelectedRuleAsResultAsync(int dataCleansingId, int dataCleansingErrorId, int dataCleansingRuleId)
    {
        await _dataCleansingService.ClearSelectedRuleAsResultAsync(dataCleansingId, dataCleansingErrorId, dataCleansingRuleId);
        return Ok();
    }

    
    /// <summary>
    /// loadOptions arrives as a JSON string in the query, for example
    /// ?loadOptions={"skip":0,"take":20}, and is deserialized into DevExtreme load options. When
    /// the parameter is absent, default options are used. Malformed JSON makes JsonConvert throw
    /// before the service is called.
    /// </summary>
    [HttpGet("DataCleansingErrors/{dataCleansingId}")]
    public async Task<IActionResult> GetDataCleansingErrorsAsync(int dataCleansingId, [FromQuery] string loadOptions)
    {
        var options = loadOptions != null
            ? JsonConvert.DeserializeObject<DevExtreme.AspNet.Data.DataSourceLoadOptionsBase>(loadOptions)
            : new DevExtreme.AspNet.Data.DataSourceLoadOptionsBase();
        var result = await _dataCleansingService.GetDataCleansingErrorsAsync(dataCleansingId, options);
        return Ok(result).PreventCamelCase();
    }
    
}
