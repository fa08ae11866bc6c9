/*
 * Lets any authenticated user list, add, change and remove saved views for a data container, each
 * action passing its route values or request body straight to IDataContainerSavedViewService.
 * Views are listed per SavedViewType and container id, and every change answers with an empty 200.
 */
using AppFrm.Core.Web.EndpointValidation;
using ElnoVel.SourceData.Definition;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace ElnoVel.Controllers;

[Route("api/SourceData")]
[ApiController]
[Authorize]
public class DataContainerSavedViewController : ControllerBase
{
    private readonly IDataContainerSavedViewService _dataContainerSavedViewService;

    public DataContainerSavedViewController(IDataContainerSavedViewService dataContainerSavedViewService)
    {
        _dataContainerSavedViewService = dataContainerSavedViewService;
    }
    
    /// <summary>
    /// viewType is bound from its route segment into the SavedViewType enum; a value that cannot
    /// bind leaves the model invalid, which ApiController turns into a 400 before the action runs.
    /// </summary>
    [HttpGet("SavedViews/{viewType}/{dataContainerId}")]
    [AuthorizedBy("Minden felhasználó használhatja")]
    public async Task<IActionResult> GetViews(SavedViewType viewType, int dataContainerId)
    {
        var result = await _dataContainerSavedViewService.GetViewsAsync(viewType, dataContainerId);
        return Ok(result);
    }
    
    [HttpPost("SavedView")]
    [AuthorizedBy("Minden felhasználó használhatja")]
    public async Task<IActionResult> AddView([FromBody] AddDataContainerSavedViewCommand command)
    {
        await _dataContainerSavedViewService.AddViewAsync(command);
        return Ok();
    }
    
    [HttpPut("SavedView")]
    [AuthorizedBy("Minden felhasználó használhatja")]
    public async Task<IActionResult> ModifyView([FromBody] UpdateDataContainerSavedViewCommand command)
    {
        await _dataContainerSavedViewService.ModifyViewAsync(command);
        return Ok();
    }
    
    /// <summary>
    /// Removal is by view id alone; neither a container id nor a view type is passed to the
    /// service.
    /// </summary>
    [HttpDelete("SavedView/{id}")]
    [AuthorizedBy("Minden felhasználó használhatja")]
    public async Task<IActionResult> RemoveView(int id)
    {
        await _dataContainerSavedViewService.RemoveViewAsync(id);
        return Ok();
    }
}
