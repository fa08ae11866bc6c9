using ElnoVel.SourceData.Abstractions.Contract;

namespace ElnoVel.SourceData.Specialty;

public interface ISpecialtyService
{
    Task<List<SpecialtyListItemDto>> GetSpecialtyListAsync(bool sortBySpecialtyName);
    Task<bool> SpecialtyExistsAsync(string specialtyName);
    Task<bool> SpecialtyExistsExceptThisAsync(string specialtyName, int specialtyId);
    Task<int> AddSpecialtyAsync(SpecialtyListItemDto command);
    Task<SpecialtyListItemDto> GetSpecialtyAsync(int specialtyId);
    Task ModifySpecialtyNameAsync(int specialtyId, string name);
    Task ReorderSpecialtyAsync(ReorderSpecialtyCommand command);
    Task RemoveSpecialtyAsync(int specialtyId);
    Task<bool> SpecialtyCanBeDeletedAsync(int specialtyId);
    Task<List<string>> GetUserList();
    Task<List<SpecialtyUser>> GetSpecialtyUsersAsync(int specialtyId);
    Task UpdateSpecialtyUsersAsync(UpdateSpecialtyUsersCommand command);
    Task<List<SpecialtyEntityDto>> GetEntitiesAsync();
    Task SaveSpecialtyMasterDataConfiguration(SaveSpecialtyMasterDataConfigurationCommand command);
    Task<SpecialtyMasterDataConfiguration> GetSpecialtyMasterDataConfiguration(int specialtyId, int masterDataId);
    Task<List<SpecialtyMasterDataAuthority>> GetSpecialtyMasterDataAuthority(int specialtyId, int masterDataId);
    Task SaveSpecialtyMasterDataAuthority(SaveSpecialtyMasterDataAuthorityCommand command);
    Task<List<SpecialtyMasterDataAuthority>> GetSpecialtyMasterDataAuthorityRules(int dataContainerColumnId);

    /// <summary>Whether the current user has a role in any specialty; with a container id, in the container's
    /// specialty or (when includeColumnSpecialties) in the specialty of one of its columns.</summary>
    Task<bool> IsSpecialtyUserAsync(int? dataContainerId = null, bool includeColumnSpecialties = true);
    Task<bool> IsUserSpecialtyMemberAsync(int specialtyId);
    Task<bool> IsUserSpecialtyAnyWhereAsync();
    /// <summary>Whether the current user is an owner in the report's specialty.</summary>
    Task<bool> IsUserReportOwnerAsync(int reportId);
    /// <summary>Whether the current user is an owner in the report's specialty or a referent in one of its columns' specialties.</summary>
    Task<bool> IsUserSpecialtyOwnerOrAnyColumnReferentsAsync(int reportId);
    Task<bool> IsUserDataContainerOwnerAsync(int dataContainerId);
    Task<List<SpecialtyUserRole>> GetCurrentUserSpecialtyUserRolesForDataContainerAsync(int dataContainerId);
    Task<List<SpecialtyListItemDto>> GetCurrentUserSpecialtiesAsync();
}

public interface ISpecialtyMasterDataService
{
    Task<List<SpecialtyMasterDataListItemDto>> GetSpecialtyMasterDataListAsync(int specialtyId, SpecialtyFilterContext specialtyFilterContext);
    Task<DataTableDefinition> GetDataTableDefinitionForSpecialtyMasterData(int masterDataId, int? specialtyId);
    Task<ExpressionValidationResult> ValidateSpecialtyMasterDataFilterExpression(int masterDataId, ValidateSpecialtyMasterDataFilterExpressionCommand command);
}

public class ReorderSpecialtyCommand
{
    /// <summary>Specialty ids in their new order.</summary>
    public List<int> SpecialtyIds { get; set; } = new();
}

public class UpdateSpecialtyUsersCommand
{
    public int SpecialtyId { get; set; }
    public List<SpecialtyUser> Users { get; set; } = new();
}

/// <summary>A container or report that can belong to a specialty, with the specialty it belongs to.</summary>
public class SpecialtyEntityDto
{
    public int Id { get; set; }
    public string Name { get; set; }
    public ElnoVel.SourceData.Definition.DataContainerType DataContainerType { get; set; }
    public int? SpecialtyId { get; set; }
    public string SpecialtyName { get; set; }
}

/// <summary>A specialty's row filter over a master-data container (an SQL condition over its columns).</summary>
public class SpecialtyMasterDataConfiguration
{
    public int Id { get; set; }
    public int SpecialtyId { get; set; }
    public int MasterDataId { get; set; }
    public string FilterExpression { get; set; }
}

/// <summary>A master-data column the specialty may edit, with the rules (SQL conditions) on its values.</summary>
public class SpecialtyMasterDataAuthority
{
    public int Id { get; set; }
    public int SpecialtyId { get; set; }
    public int MasterDataId { get; set; }
    public int DataContainerColumnId { get; set; }
    public bool CanEdit { get; set; }
    public string Rules { get; set; }
}

public class SaveSpecialtyMasterDataConfigurationCommand
{
    public int SpecialtyId { get; set; }
    public int MasterDataId { get; set; }
    public string FilterExpression { get; set; }
}

public class SaveSpecialtyMasterDataAuthorityCommand
{
    public int SpecialtyId { get; set; }
    public int MasterDataId { get; set; }
    public List<SpecialtyMasterDataAuthority> Authorities { get; set; } = new();
}

public class SpecialtyMasterDataListItemDto
{
    public int MasterDataId { get; set; }
    public string Name { get; set; }
    public bool HasConfiguration { get; set; }
}

public class ValidateSpecialtyMasterDataFilterExpressionCommand
{
    public string Expression { get; set; }
}
