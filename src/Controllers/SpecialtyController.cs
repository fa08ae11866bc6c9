/*
 * Exposes specialty administration over HTTP under api/SourceData, handing every operation to the
 * specialty or specialty master-data service and wrapping the result in an action result. Most
 * endpoints require the admin permission policy through the Authorize attribute. GetSpecialtyList
 * and GetDataTableDefinitionForSpecialtyMasterData accept any signed-in user and instead check the
 * admin policy or specialty membership in code, answering Forbid when neither holds. Endpoints
 * that touch master data, its configuration or authority first read the
 * DataContainerMasterDataTypeAllowed option; when it is false they log a warning and answer 400
 * before calling any service. The current-user queries pass only route ids to the service and
 * return its answer.
 */
using ElnoVel.SourceData.Options;
using ElnoVel.SourceData.Specialty;
using ElnoVel.SourceData.Web.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElnoVel.Controllers;

[Route("api/SourceData")]
[ApiController]
public class SpecialtyController : ControllerBase
{
	private readonly ISpecialtyService _specialtyService;
	private readonly ISpecialtyMasterDataService _specialtyMasterDataService;
	private readonly IAuthorizationService _authorizationService;
	/// <summary>
	/// Feature switch read through Value on each master-data request; every gated endpoint repeats
	/// the check itself.
	/// </summary>
	private readonly IOptions<DataContainerTypeOptions> _dataContainerTypeOptions;
	private readonly ILogger<SpecialtyController> _logger;

	public SpecialtyController(
		ISpecialtyService specialtyService,
		ISpecialtyMasterDataService specialtyMasterDataService,
		IAuthorizationService authorizationService,
		IOptions<DataContainerTypeOptions> dataContainerTypeOptions,
		ILogger<SpecialtyController> logger)
	{
		_specialtyService = specialtyService;
		_specialtyMasterDataService = specialtyMasterDataService;
		_authorizationService = authorizationService;
		_dataContainerTypeOptions = dataContainerTypeOptions;
		_logger = logger;
	}

	/// <summary>
	/// Shared by both allowed branches of GetSpecialtyList, so super admins and specialty users
	/// receive the same list. The sort flag goes straight to the service, which decides the
	/// ordering.
	/// </summary>
	private async Task<IActionResult> GetSpecialtyListInternal(bool sortBySpecialtyName = false)
	{
		var specialtyList = await _specialtyService.GetSpecialtyListAsync(sortBySpecialtyName);
		return Ok(specialtyList).PreventCamelCase();
	}

	/// <summary>
	/// Builds the 400 response for gated endpoints when the feature is off. The longer message,
	/// which names the appsettings key DataContainer.DataContainerMasterDataTypeAllowed, is written
	/// only to the log as a warning. The client gets a shorter detailedMessage that points to the
	/// system log and to the text to search for.
	/// </summary>
	private BadRequestObjectResult InvalidDataContainerTypeResult()
	{
		string message = "A törzsadat adatkonténer funkció jelenleg ki van kapcsolva. A törzsadatfunkció használatához az appsettings-ben a DataContainer.DataContainerMasterDataTypeAllowed kulcsnak true értéket kell adni.";

		_logger.LogWarning(message);
		return BadRequest(new { detailedMessage = "A törzsadat adatkonténer funkció jelenleg ki van kapcsolva. További információkért lásd a rendszer logot. (Keresendő szöveg: DataContainerMasterDataTypeAllowed)" });
	}


	[HttpGet("Specialty")]
	[Authorize]
	[AppFrm.Core.Web.EndpointValidation.AuthorizedBy("SuperAdmin vagy szakterületi user láthatja")]
	public async Task<IActionResult> GetSpecialtyList([FromQuery] bool? sortBySpecialtyName)
	{
		// The admin policy is evaluated in code because the attributes let in any authenticated
		// user. A failed result is not final: it falls through to the specialty-role test.
		var userIsSuperAdmin = await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin");

		if (userIsSuperAdmin.Succeeded)
			return await GetSpecialtyListInternal(sortBySpecialtyName ?? false);

		bool userInSpecialtyRoles = await _specialtyService.IsSpecialtyUserAsync();
		if (userInSpecialtyRoles)
			return await GetSpecialtyListInternal(sortBySpecialtyName ?? false);

		// Reached only when the caller is neither an admin nor in any specialty role.
		return Forbid();
	}
	
	[HttpGet("Specialty/Exists/{specialtyName}")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> GetSpecialtyExists(string specialtyName)
	{
		var exists = await _specialtyService.SpecialtyExistsAsync(specialtyName);
		return Ok(exists);
	}
	
	[HttpGet("Specialty/Exists/{specialtyName}/{specialtyId}")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> GetSpecialtyExistsExceptThis(string specialtyName, int specialtyId)
	{
		// Sends both the name and the specialty id to the service's except-this variant, unlike
		// the single-argument check above, which sends only the name.
		var exists = await _specialtyService.SpecialtyExistsExceptThisAsync(specialtyName, specialtyId);
		return Ok(exists);
	}
	
	[HttpPost("Specialty")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> AddSpecialty(SpecialtyListItemDto command)
	{
		// Returns the id that the service reports for the new specialty.
		var specialtyId = await _specialtyService.AddSpecialtyAsync(command);
		return Ok(specialtyId);
	}
	
	[HttpGet("Specialty/{specialtyId}")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> GetSpecialty(int specialtyId)
	{
		var result = await _specialtyService.GetSpecialtyAsync(specialtyId);
		return Ok(result).PreventCamelCase();
	}
	
	[HttpPut("Specialty/{specialtyId}")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> UpdateDefinition(int specialtyId, SpecialtyListItemDto command)
	{
		// Only command.Name from the body is used. Any exception from the rename becomes a 400
		// whose body is the exception message. The other write endpoints have no such catch, so
		// their exceptions propagate.
		try
		{
			await _specialtyService.ModifySpecialtyNameAsync(specialtyId, command.Name);
			return Ok();
		}
		catch (Exception exception)
		{
			return BadRequest(exception.Message);
		}
	}
	
	/// <summary>
	/// The literal segment Reorder takes routing precedence over the Specialty/{specialtyId} PUT,
	/// so this path is not bound as an id.
	/// </summary>
	[HttpPut("Specialty/Reorder")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> ReorderSpecialtyList(ReorderSpecialtyCommand command)
	{
		await _specialtyService.ReorderSpecialtyAsync(command);
		return Ok();
	}
	
	[HttpDelete("Specialty/{specialtyId}")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> Delete(int specialtyId)
	{
		await _specialtyService.RemoveSpecialtyAsync(specialtyId);
		return Ok();
	}
	
	[HttpGet("Specialty/{specialtyId}/MasterDataList")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> GetSpecialtyMasterDataList(int specialtyId)
	{
		// Checked before the service call, so nothing is read while the feature is off.
		if (!_dataContainerTypeOptions.Value.DataContainerMasterDataTypeAllowed) 
		{
			return InvalidDataContainerTypeResult();
		}

		var result = await _specialtyMasterDataService.GetSpecialtyMasterDataListAsync(specialtyId, SpecialtyFilterContext.NoFilter());
		return Ok(result).PreventCamelCase();
	}
	
	/// <summary>
	/// Like Entities and the IsSpecialtyUser routes, this literal path wins over the
	/// Specialty/{specialtyId} GET.
	/// </summary>
	[HttpGet("Specialty/UserListForSpecialty")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> GetUserList()
	{
		var result = await _specialtyService.GetUserList();
		return Ok(result).PreventCamelCase();
	}
	
	[HttpGet("Specialty/{specialtyId}/Users")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> GetUserListForSpecialty(int specialtyId)
	{
		var result = await _specialtyService.GetSpecialtyUsersAsync(specialtyId);
		return Ok(result).PreventCamelCase();
	}
	
	[HttpPut("Specialty/{specialtyId}/Users")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> UpdateSpecialtyUsers(int specialtyId, UpdateSpecialtyUsersCommand command)
	{
		await _specialtyService.UpdateSpecialtyUsersAsync(command);
		return Ok();
	}
	
	[HttpPut("Specialty/{specialtyId}/MasterData/{masterDataId}/SaveConfiguration")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> SaveSpecialtyMasterDataConfiguration(
			SaveSpecialtyMasterDataConfigurationCommand command)
	{
		// Gated the same way as the read endpoints, so saving a configuration is refused while the
		// feature is off.
		if (!_dataContainerTypeOptions.Value.DataContainerMasterDataTypeAllowed)
		{
			return InvalidDataContainerTypeResult();
		}

		await _specialtyService.SaveSpecialtyMasterDataConfiguration(command);
		return Ok();
	}
	
	[HttpGet("Specialty/{specialtyId}/MasterData/{masterDataId}/Configuration")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> GetSpecialtyMasterDataConfiguration(
		int specialtyId, int masterDataId)
	{
		if (!_dataContainerTypeOptions.Value.DataContainerMasterDataTypeAllowed)
		{
			return InvalidDataContainerTypeResult();
		}

		var result = await _specialtyService.GetSpecialtyMasterDataConfiguration(specialtyId, masterDataId);
		return Ok(result).PreventCamelCase();
	}

	[HttpGet("Specialty/{specialtyId}/Authority/{masterDataId}")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> GetSpecialtyMasterDataAuthority(
		int specialtyId, int masterDataId)
	{
		if (!_dataContainerTypeOptions.Value.DataContainerMasterDataTypeAllowed)
		{
			return InvalidDataContainerTypeResult();
		}

		var result = await _specialtyService.GetSpecialtyMasterDataAuthority(specialtyId, masterDataId);
		return Ok(result).PreventCamelCase();
	}

	[HttpPut("Specialty/{specialtyId}/Authority/{masterDataId}")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> SaveSpecialtyMasterDataAuthority(
			SaveSpecialtyMasterDataAuthorityCommand command)
	{
		if (!_dataContainerTypeOptions.Value.DataContainerMasterDataTypeAllowed)
		{
			return InvalidDataContainerTypeResult();
		}

		await _specialtyService.SaveSpecialtyMasterDataAuthority(command);
		return Ok();
	}

	[HttpGet("Specialty/{specialtyId}/Authority/{masterDataId}/{dataContainerColumnId}")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> GetSpecialtyMasterDataAuthorityRules(
		int specialtyId, int masterDataId, int dataContainerColumnId)
	{
		if (!_dataContainerTypeOptions.Value.DataContainerMasterDataTypeAllowed)
		{
			return InvalidDataContainerTypeResult();
		}

		var result = await _specialtyService.GetSpecialtyMasterDataAuthorityRules(dataContainerColumnId);
		return Ok(result).PreventCamelCase();
	}

	/// <summary>
	/// specialtyId is optional in the route. Without it, only a caller who passes the admin check
	/// gets a definition.
	/// </summary>
	[HttpGet("Specialty/MasterData/{masterDataId}/DataTableDefinition/{specialtyId?}")]
	[Authorize]
	[AppFrm.Core.Web.EndpointValidation.AuthorizedBy("SuperAdmin vagy szakterületi user láthatja")]
	public async Task<IActionResult> GetDataTableDefinitionForSpecialtyMasterData(
		int masterDataId,
		int? specialtyId)
	{
		// The feature check runs before authorization, so a disabled feature yields 400 even for
		// callers who would be forbidden.
		if (!_dataContainerTypeOptions.Value.DataContainerMasterDataTypeAllowed)
		{
			return InvalidDataContainerTypeResult();
		}

		var userIsSuperAdmin = (await _authorizationService.AuthorizeAsync(User, "Permission:dataContainer.allDataContainers.admin")).Succeeded;

		// && binds tighter than ||, so an admin short-circuits the membership query. For a
		// non-admin, membership is queried only when an id is present: GET
		// .../DataTableDefinition/ with no id from a non-admin reaches Forbid without any service
		// call.
		if (userIsSuperAdmin || specialtyId.HasValue && await _specialtyService.IsUserSpecialtyMemberAsync(specialtyId.Value))
		{
			// The nullable id is passed through unchanged; for an admin it may be null.
			var result = await _specialtyMasterDataService.GetDataTableDefinitionForSpecialtyMasterData(masterDataId, specialtyId);
			return Ok(result).PreventCamelCase();
		}

		return Forbid();
	}
	
	/// <summary>
	/// The service's validation outcome is returned in a 200 body, so callers read the result
	/// rather than the status code.
	/// </summary>
	[HttpPost("Specialty/MasterData/{masterDataId}/ValidateExpression")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> ValidateSpecialtyMasterDataFilterExpression(int masterDataId, ValidateSpecialtyMasterDataFilterExpressionCommand validateSpecialtyMasterDataFilterExpressionCommand)
	{
		if (!_dataContainerTypeOptions.Value.DataContainerMasterDataTypeAllowed)
		{
			return InvalidDataContainerTypeResult();
		}

		var result = await _specialtyMasterDataService.ValidateSpecialtyMasterDataFilterExpression(masterDataId, validateSpecialtyMasterDataFilterExpressionCommand);
		return Ok(result).PreventCamelCase();
	}
	
		
	[HttpGet("Specialty/Entities")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> GetEntities()
	{
		var result = await _specialtyService.GetEntitiesAsync();
		return Ok(result).PreventCamelCase();
	}

	[HttpGet("Specialty/SpecialtyCanBeDeleted/{specialtyId}")]
	[Authorize("Permission:dataContainer.allDataContainers.admin")]
	public async Task<IActionResult> SpecialtyCanBeDeleted(int specialtyId)
	{
		var result = await _specialtyService.SpecialtyCanBeDeletedAsync(specialtyId);
		return Ok(result).PreventCamelCase();
	}

	/// <summary>
	/// Open to any authenticated user. Answers a plain boolean about the caller, with no
	/// PreventCamelCase.
	/// </summary>
	[HttpGet("Specialty/IsSpecialtyUser")]
	[Authorize]
	[AppFrm.Core.Web.EndpointValidation.AuthorizedBy("Minden felhasználó láthatja")]
	public async Task<IActionResult> IsSpecialtyUser()
	{
		bool isSpecialtyUser = await _specialtyService.IsSpecialtyUserAsync();

		return Ok(isSpecialtyUser);
	}

	/// <summary>
	/// Shares the action name IsSpecialtyUser with the endpoint above and is told apart by its
	/// route, which carries the data container id.
	/// </summary>
	[HttpGet("Specialty/IsSpecialtyUserOnDataContainer/{dataContainerId}")]
	[Authorize]
	[AppFrm.Core.Web.EndpointValidation.AuthorizedBy("Minden felhasználó láthatja")]
	public async Task<IActionResult> IsSpecialtyUser(int dataContainerId)
	{
		bool isSpecialtyUser = await _specialtyService.IsSpecialtyUserAsync(dataContainerId);

		return Ok(isSpecialtyUser);
	}

	[HttpGet("Specialty/IsReportOwnerAndSpecialtyOwnerUserOnReport/{reportId}")]
	[Authorize]
	[AppFrm.Core.Web.EndpointValidation.AuthorizedBy("Minden felhasználó láthatja")]
	public async Task<IActionResult> IsReportOwnerAndSpecialtyOwnerUserOnReport(int reportId)
	{
		// Only IsUserReportOwnerAsync is called, and its single boolean is the whole response.
		bool isReportOwner = await _specialtyService.IsUserReportOwnerAsync(reportId);

		return Ok(isReportOwner);
	}

	[HttpGet("Specialty/IsSpecialtyOwnerOnDataContainer/{dataContainerId}")]
	[Authorize]
	[AppFrm.Core.Web.EndpointValidation.AuthorizedBy("Minden felhasználó láthatja")]
	public async Task<IActionResult> IsSpecialtyOwnerOnDataContainer(int dataContainerId)
	{
		bool isSpecialtyOwner = await _specialtyService.IsUserDataContainerOwnerAsync(dataContainerId);

		return Ok(isSpecialtyOwner);
	}

	[HttpGet("Specialty/GetCurrentUserSpecialtyUserRolesForDataContainer/{dataContainerId}")]
	[Authorize]
	[AppFrm.Core.Web.EndpointValidation.AuthorizedBy("Minden felhasználó láthatja")]
	public async Task<IActionResult> GetCurrentUserSpecialtyUserRolesForDataContainer(int dataContainerId)
	{
		// Returned without PreventCamelCase, unlike GetCurrentUserSpecialties below.
		var specialtyUserRoles = await _specialtyService.GetCurrentUserSpecialtyUserRolesForDataContainerAsync(dataContainerId);

		return Ok(specialtyUserRoles);
	}

	[HttpGet("Specialty/GetCurrentUserSpecialties")]
	[Authorize]
	[AppFrm.Core.Web.EndpointValidation.AuthorizedBy("Minden felhasználó láthatja")]
	public async Task<IActionResult> GetCurrentUserSpecialties()
	{
		var specialties = await _specialtyService.GetCurrentUserSpecialtiesAsync();

		return Ok(specialties).PreventCamelCase();
	}
}
