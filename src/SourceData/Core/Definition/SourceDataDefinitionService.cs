/*
 * Reads container definitions, optionally narrowed to the current user's specialties. The user's
 * specialty ids come from the SpecialtyUsers rows whose UserName matches the identity name. The
 * single-definition read filters its columns, keeping those with no specialty. The name-only list
 * filters the definitions themselves, dropping those with no specialty. Both sort their results:
 * columns by Order then Id, and definitions by name.
 */
using AppFrm.Core.User;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Specialty;
using Microsoft.EntityFrameworkCore;

namespace ElnoVel.SourceData.Definition;

public interface ISourceDataDefinitionService
{
    Task<SourceDataDefinition> GetSourceDataDefinitionAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext);
    Task<List<SourceDataDefinition>> GetAllSourceDataDefinitionsNameOnlyAsync(DataContainerType dataContainerType, SpecialtyFilterContext specialtyFilterContext);
    Task<bool> HasOperation(int sourceDataId, DataContainerOperation operation);
}

public class SourceDataDefinitionService : ISourceDataDefinitionService
{
    private readonly SourceDataDbContext _db;
    private readonly ICurrentUserProvider _currentUserProvider;

    public SourceDataDefinitionService(SourceDataDbContext db, ICurrentUserProvider currentUserProvider)
    {
        _db = db;
        _currentUserProvider = currentUserProvider;
    }

    /// <summary>The definition with its columns in order; with AllUserSpecialties only columns with no specialty or one of the user's.</summary>
    public async Task<SourceDataDefinition> GetSourceDataDefinitionAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext)
    {
        // A missing id raises SourceDataDefinitionDoesNotExistsException rather than returning
        // null.
        var definition = await _db.SourceDataDefinitions.AsNoTracking().FirstOrDefaultAsync(d => d.Id == sourceDataId)
            ?? throw new SourceDataDefinitionDoesNotExistsException(sourceDataId);
        // Null means no filtering. An empty list, for a user with no specialties, keeps only the
        // columns that have no specialty.
        var userSpecialtyIds = specialtyFilterContext.FilterByUserSpecialties ? await GetUserSpecialtyIdsAsync() : null;
        definition.Columns = definition.Columns
            .Where(c => userSpecialtyIds == null || c.SpecialtyId == null || userSpecialtyIds.Contains(c.SpecialtyId.Value))
            .OrderBy(c => c.Order).ThenBy(c => c.Id).ToList();
        return definition;
    }

    /// <summary>Id and name of each container of the type; with AllUserSpecialties only those of the user's specialties.</summary>
    public async Task<List<SourceDataDefinition>> GetAllSourceDataDefinitionsNameOnlyAsync(DataContainerType dataContainerType, SpecialtyFilterContext specialtyFilterContext)
    {
        var userSpecialtyIds = specialtyFilterContext.FilterByUserSpecialties ? await GetUserSpecialtyIdsAsync() : null;
        // Auto-includes are skipped and only five fields are projected, so Columns and the other
        // lists come back empty. With user specialties {2}, a definition of specialty 2 is listed,
        // while one of specialty 3 or of none is not.
        return await _db.SourceDataDefinitions.IgnoreAutoIncludes().AsNoTracking()
            .Where(d => d.DataContainerType == dataContainerType && (userSpecialtyIds == null || d.SpecialtyId != null && userSpecialtyIds.Contains(d.SpecialtyId.Value)))
            .OrderBy(d => d.Name)
            .Select(d => new SourceDataDefinition { Id = d.Id, Name = d.Name, DbTableName = d.DbTableName, DataContainerType = d.DataContainerType, SpecialtyId = d.SpecialtyId })
            .ToListAsync();
    }

    public async Task<bool> HasOperation(int sourceDataId, DataContainerOperation operation)
    {
        // Only Operations is needed, so auto-included data is skipped.
        var definition = await _db.SourceDataDefinitions.IgnoreAutoIncludes().AsNoTracking().FirstOrDefaultAsync(d => d.Id == sourceDataId)
            ?? throw new SourceDataDefinitionDoesNotExistsException(sourceDataId);
        return definition.Operations.Contains(operation);
    }

    private async Task<List<int>> GetUserSpecialtyIdsAsync()
    {
        var userName = _currentUserProvider.User?.Identity?.Name;
        // Distinct collapses repeated rows for the same user and specialty.
        return await _db.SpecialtyUsers.Where(u => u.UserName == userName).Select(u => u.SpecialtyId).Distinct().ToListAsync();
    }
}
