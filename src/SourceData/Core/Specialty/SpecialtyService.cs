/*
 * Manages specialties, their users and roles, and each specialty's row filters and column edit
 * rights over master-data containers. It also answers whether the current user holds a role for a
 * specialty, container or report. Writes first check the specialty with FindAsync and, for master
 * data, that the container is of type MasterData. They then save once, so removals and additions
 * land together. Role checks build on MyRoles and on SpecialtiesOfAsync, which gives a container's
 * own and its columns' specialties. Filter expressions are checked by asking ISourceDataService
 * for the SQL error of a SELECT built around them.
 */
using AppFrm.Core.EntityFramework;
using AppFrm.Core.User;
using ElnoVel.SourceData.Abstractions.Contract;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using Microsoft.EntityFrameworkCore;

namespace ElnoVel.SourceData.Specialty;

/// <summary>
/// One instance serves both interfaces, and its only fields are the injected services, so each call
/// reads current data.
/// </summary>
public class SpecialtyService : ISpecialtyService, ISpecialtyMasterDataService
{
    private readonly SourceDataDbContext _db;
    private readonly ICurrentUserProvider _currentUserProvider;
    /// <summary>
    /// Used only by GetUserList, which creates and disposes its own core context on each call.
    /// </summary>
    private readonly CoreDbContextFactory _coreDbContextFactory;
    private readonly ISourceDataDefinitionService _definitionService;
    private readonly ISourceDataService _sourceDataService;

    public SpecialtyService(SourceDataDbContext db, ICurrentUserProvider currentUserProvider, CoreDbContextFactory coreDbContextFactory,
        ISourceDataDefinitionService definitionService, ISourceDataService sourceDataService)
    {
        _db = db;
        _currentUserProvider = currentUserProvider;
        _coreDbContextFactory = coreDbContextFactory;
        _definitionService = definitionService;
        _sourceDataService = sourceDataService;
    }

    /// <summary>
    /// With sortBySpecialtyName, every specialty is loaded and sorted in memory by invariant
    /// culture, ignoring case. Otherwise the database orders by Order, breaking ties by Name.
    /// </summary>
    public async Task<List<SpecialtyListItemDto>> GetSpecialtyListAsync(bool sortBySpecialtyName)
    {
        var specialties = _db.Specialties.AsNoTracking();
        // The name sort is made here, as SQLite orders by the name's bytes.
        return sortBySpecialtyName ? (await specialties.ToListAsync()).OrderBy(s => s.Name, StringComparer.InvariantCultureIgnoreCase).ToList()
            : await specialties.OrderBy(s => s.Order).ThenBy(s => s.Name).ToListAsync();
    }

    /// <summary>
    /// Passes 0 as the id to skip, so every specialty whose id is not 0 is checked.
    /// </summary>
    public Task<bool> SpecialtyExistsAsync(string specialtyName) => SpecialtyExistsExceptThisAsync(specialtyName, 0);

    /// <summary>Names compare trimmed and case-insensitively for every letter (here, as SQLite's lower() folds ASCII only).</summary>
    public async Task<bool> SpecialtyExistsExceptThisAsync(string specialtyName, int specialtyId)
    {
        // Only the given name is trimmed, and null becomes empty. Stored names are compared as
        // stored, which matches names saved through CheckedNameAsync, since it trims them.
        // Example: ' Finance ' matches a stored 'FINANCE'.
        var name = (specialtyName ?? "").Trim();
        return (await _db.Specialties.Where(s => s.Id != specialtyId).Select(s => s.Name).ToListAsync())
            .Any(n => string.Equals(n, name, StringComparison.InvariantCultureIgnoreCase));
    }

    public async Task<int> AddSpecialtyAsync(SpecialtyListItemDto command)
    {
        // CheckedNameAsync throws ArgumentException on a blank or taken name, so nothing is added
        // in that case.
        var name = await CheckedNameAsync(command.Name, 0);
        // The cast to int? makes Max give null on an empty table, which becomes -1, so the first
        // specialty gets Order 0. With orders 0 to 3 present, the new one gets 4.
        var order = await _db.Specialties.MaxAsync(s => (int?)s.Order) ?? -1;
        var specialty = new SpecialtyListItemDto { Name = name, Order = order + 1 };
        _db.Specialties.Add(specialty);
        await _db.SaveChangesAsync();
        // The Id is filled in by SaveChangesAsync, so it is read only after the save.
        return specialty.Id;
    }

    /// <summary>
    /// Returns null for an unknown id, whereas the writing methods throw.
    /// </summary>
    public Task<SpecialtyListItemDto> GetSpecialtyAsync(int specialtyId) =>
        _db.Specialties.AsNoTracking().FirstOrDefaultAsync(s => s.Id == specialtyId);

    public async Task ModifySpecialtyNameAsync(int specialtyId, string name)
    {
        // Loaded tracked, so setting Name is picked up by SaveChangesAsync. Its own id is excluded
        // from the duplicate check, so keeping the name or changing only its case passes.
        var specialty = await FindAsync(specialtyId);
        specialty.Name = await CheckedNameAsync(name, specialtyId);
        await _db.SaveChangesAsync();
    }

    public async Task ReorderSpecialtyAsync(ReorderSpecialtyCommand command)
    {
        // Each listed specialty gets its position in the list as its Order; unlisted specialties
        // keep theirs and unknown ids are ignored. Example: [5, 2, 9] gives 5 Order 0, 2 Order 1
        // and 9 Order 2. For an id listed twice, IndexOf takes its first position.
        var specialties = await _db.Specialties.Where(s => command.SpecialtyIds.Contains(s.Id)).ToListAsync();
        foreach (var specialty in specialties)
            specialty.Order = command.SpecialtyIds.IndexOf(specialty.Id);
        await _db.SaveChangesAsync();
    }

    public async Task RemoveSpecialtyAsync(int specialtyId)
    {
        // Throws ArgumentException for an unknown id before the deletion check runs.
        var specialty = await FindAsync(specialtyId);
        if (!await SpecialtyCanBeDeletedAsync(specialtyId))
            throw new InvalidOperationException($"Specialty '{specialty.Name}' still has containers, columns or reports");
        // The specialty's users, master-data configurations and authorities are removed with it in
        // the one SaveChangesAsync below, so its rows in these three tables go with it.
        _db.SpecialtyUsers.RemoveRange(_db.SpecialtyUsers.Where(u => u.SpecialtyId == specialtyId));
        _db.SpecialtyMasterDataConfigurations.RemoveRange(_db.SpecialtyMasterDataConfigurations.Where(c => c.SpecialtyId == specialtyId));
        _db.SpecialtyMasterDataAuthorities.RemoveRange(_db.SpecialtyMasterDataAuthorities.Where(a => a.SpecialtyId == specialtyId));
        _db.Specialties.Remove(specialty);
        await _db.SaveChangesAsync();
    }

    /// <summary>Reports are containers of type Report, so one look at the definitions covers containers and reports.</summary>
    public async Task<bool> SpecialtyCanBeDeletedAsync(int specialtyId) =>
        !await _db.SourceDataDefinitions.AnyAsync(d => d.SpecialtyId == specialtyId)
        && !await _db.SourceDataColumns.AnyAsync(c => c.SpecialtyId == specialtyId);

    public async Task<List<string>> GetUserList()
    {
        // A separate core context is created for the user list and disposed when the method
        // returns.
        using var coreDb = _coreDbContextFactory.Create();
        return await coreDb.Users.OrderBy(u => u.UserName).Select(u => u.UserName).ToListAsync();
    }

    /// <summary>
    /// Ordered by user name, then role, so a user holding both roles shows Owner before Referent.
    /// </summary>
    public Task<List<SpecialtyUser>> GetSpecialtyUsersAsync(int specialtyId) =>
        _db.SpecialtyUsers.AsNoTracking().Where(u => u.SpecialtyId == specialtyId).OrderBy(u => u.UserName).ThenBy(u => u.Role).ToListAsync();

    public async Task UpdateSpecialtyUsersAsync(UpdateSpecialtyUsersCommand command)
    {
        // Called only so that an unknown specialty throws; the result is not used.
        await FindAsync(command.SpecialtyId);
        // The user list is replaced as a whole: every existing row of the specialty is removed and
        // the posted list is added, both in one save.
        _db.SpecialtyUsers.RemoveRange(_db.SpecialtyUsers.Where(u => u.SpecialtyId == command.SpecialtyId));
        // Blank names are dropped, and of repeated (name, role) pairs the first is kept, compared
        // case-sensitively. One name may still hold both roles. Fresh rows are built, so posted
        // Ids and SpecialtyIds are not used.
        _db.SpecialtyUsers.AddRange(command.Users.Where(u => !string.IsNullOrWhiteSpace(u.UserName)).DistinctBy(u => (u.UserName, u.Role))
            .Select(u => new SpecialtyUser { SpecialtyId = command.SpecialtyId, UserName = u.UserName, Role = u.Role }));
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// A left join, so containers and reports without a specialty are listed too, with null
    /// SpecialtyId and SpecialtyName. Results are ordered by container type, then name.
    /// </summary>
    public Task<List<SpecialtyEntityDto>> GetEntitiesAsync() =>
        (from d in _db.SourceDataDefinitions.IgnoreAutoIncludes()
         join s in _db.Specialties on d.SpecialtyId equals s.Id into specialties
         from s in specialties.DefaultIfEmpty()
         orderby d.DataContainerType, d.Name
         select new SpecialtyEntityDto { Id = d.Id, Name = d.Name, DataContainerType = d.DataContainerType, SpecialtyId = d.SpecialtyId, SpecialtyName = s.Name })
        .ToListAsync();

    /// <summary>An empty expression removes the configuration.</summary>
    public async Task SaveSpecialtyMasterDataConfiguration(SaveSpecialtyMasterDataConfigurationCommand command)
    {
        // Throws for an unknown specialty. The validation on the next line throws if the container
        // is not master data, before any change is made.
        await FindAsync(command.SpecialtyId);
        // Validation runs even for an empty expression; its 'empty' result is then unused, because
        // that branch removes the configuration instead.
        var validation = await ValidateSpecialtyMasterDataFilterExpression(command.MasterDataId, new() { Expression = command.FilterExpression });
        var configuration = await _db.SpecialtyMasterDataConfigurations
            .FirstOrDefaultAsync(c => c.SpecialtyId == command.SpecialtyId && c.MasterDataId == command.MasterDataId);
        // Example, for an existing configuration: a blank expression deletes it, an invalid one
        // throws ArgumentException with the SQL error, and a valid one replaces the stored text.
        if (string.IsNullOrWhiteSpace(command.FilterExpression))
        {
            if (configuration != null)
                _db.SpecialtyMasterDataConfigurations.Remove(configuration);
        }
        else if (!validation.IsValid)
            throw new ArgumentException(validation.ErrorMessage);
        else if (configuration == null)
            _db.SpecialtyMasterDataConfigurations.Add(new() { SpecialtyId = command.SpecialtyId, MasterDataId = command.MasterDataId, FilterExpression = command.FilterExpression });
        else
            configuration.FilterExpression = command.FilterExpression;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// When nothing is stored for the pair, returns an unsaved object with Id 0 and a null
    /// FilterExpression, so callers never get null.
    /// </summary>
    public async Task<SpecialtyMasterDataConfiguration> GetSpecialtyMasterDataConfiguration(int specialtyId, int masterDataId) =>
        await _db.SpecialtyMasterDataConfigurations.AsNoTracking().FirstOrDefaultAsync(c => c.SpecialtyId == specialtyId && c.MasterDataId == masterDataId)
        ?? new SpecialtyMasterDataConfiguration { SpecialtyId = specialtyId, MasterDataId = masterDataId };

    /// <summary>One row per column of the master data: the stored authority, or one that does not allow editing.</summary>
    public async Task<List<SpecialtyMasterDataAuthority>> GetSpecialtyMasterDataAuthority(int specialtyId, int masterDataId)
    {
        // Throws ArgumentException unless the container is master data.
        var masterData = await GetMasterDataAsync(masterDataId);
        var stored = await _db.SpecialtyMasterDataAuthorities.AsNoTracking()
            .Where(a => a.SpecialtyId == specialtyId && a.MasterDataId == masterDataId).ToListAsync();
        // Rows follow the order of the master data's columns. Stored authorities on columns no
        // longer present are left out, and defaults have CanEdit false and null Rules.
        return masterData.Columns.Select(c => stored.FirstOrDefault(a => a.DataContainerColumnId == c.Id)
            ?? new SpecialtyMasterDataAuthority { SpecialtyId = specialtyId, MasterDataId = masterDataId, DataContainerColumnId = c.Id }).ToList();
    }

    /// <summary>Replaces the specialty's authorities on the master data; keeps those on its columns that allow editing or carry rules.</summary>
    public async Task SaveSpecialtyMasterDataAuthority(SaveSpecialtyMasterDataAuthorityCommand command)
    {
        await FindAsync(command.SpecialtyId);
        // Only ids of the master data's current columns are accepted from the command.
        var columnIds = (await GetMasterDataAsync(command.MasterDataId)).Columns.Select(c => c.Id).ToList();
        // All stored authorities of this specialty on this master data are removed, and the
        // filtered list is added in the same save. An entry is kept only if its column belongs to
        // the master data and it allows editing or has non-blank rules. For a column given twice,
        // the first entry wins.
        _db.SpecialtyMasterDataAuthorities.RemoveRange(_db.SpecialtyMasterDataAuthorities
            .Where(a => a.SpecialtyId == command.SpecialtyId && a.MasterDataId == command.MasterDataId));
        _db.SpecialtyMasterDataAuthorities.AddRange(command.Authorities
            .Where(a => columnIds.Contains(a.DataContainerColumnId) && (a.CanEdit || !string.IsNullOrWhiteSpace(a.Rules)))
            .DistinctBy(a => a.DataContainerColumnId)
            .Select(a => new SpecialtyMasterDataAuthority
            {
                SpecialtyId = command.SpecialtyId, MasterDataId = command.MasterDataId, DataContainerColumnId = a.DataContainerColumnId, CanEdit = a.CanEdit, Rules = a.Rules
            }));
        await _db.SaveChangesAsync();
    }

    /// <summary>Every specialty's authority on the column.</summary>
    public Task<List<SpecialtyMasterDataAuthority>> GetSpecialtyMasterDataAuthorityRules(int dataContainerColumnId) =>
        _db.SpecialtyMasterDataAuthorities.AsNoTracking().Where(a => a.DataContainerColumnId == dataContainerColumnId).OrderBy(a => a.SpecialtyId).ToListAsync();

    public async Task<List<SpecialtyMasterDataListItemDto>> GetSpecialtyMasterDataListAsync(int specialtyId, SpecialtyFilterContext specialtyFilterContext)
    {
        // The filter context is passed on to the definition service unchanged. HasConfiguration
        // marks the containers for which this specialty has a stored filter.
        var masterData = await _definitionService.GetAllSourceDataDefinitionsNameOnlyAsync(DataContainerType.MasterData, specialtyFilterContext);
        // The configured ids are loaded once and matched in memory.
        var configured = await _db.SpecialtyMasterDataConfigurations.Where(c => c.SpecialtyId == specialtyId).Select(c => c.MasterDataId).ToListAsync();
        return masterData.Select(d => new SpecialtyMasterDataListItemDto { MasterDataId = d.Id, Name = d.Name, HasConfiguration = configured.Contains(d.Id) }).ToList();
    }

    /// <summary>The master data's columns; with a specialty that has editable columns there, only those.</summary>
    public async Task<DataTableDefinition> GetDataTableDefinitionForSpecialtyMasterData(int masterDataId, int? specialtyId)
    {
        var columns = (await GetMasterDataAsync(masterDataId)).Columns;
        if (specialtyId.HasValue)
        {
            // Only columns the specialty may edit count; authorities that carry rules but have
            // CanEdit false do not.
            var editable = await _db.SpecialtyMasterDataAuthorities
                .Where(a => a.SpecialtyId == specialtyId && a.MasterDataId == masterDataId && a.CanEdit).Select(a => a.DataContainerColumnId).ToListAsync();
            // With no editable column, every column is returned. Example: master data with columns
            // A, B and C and CanEdit set only on B gives just B.
            if (editable.Count > 0)
                columns = columns.Where(c => editable.Contains(c.Id)).ToList();
        }
        // Name carries the database column name, and DisplayedName the name shown to users.
        return new DataTableDefinition
        {
            Columns = columns.Select(c => new DataTableColumnDefinition { Id = c.Id, Name = c.DbColumnName, DisplayedName = c.DisplayedName, Type = c.Type }).ToList()
        };
    }

    /// <summary>Prepares (never runs) SELECT * FROM the master data WHERE (expression); one statement only.</summary>
    public async Task<ExpressionValidationResult> ValidateSpecialtyMasterDataFilterExpression(int masterDataId, ValidateSpecialtyMasterDataFilterExpressionCommand command)
    {
        // Runs before the empty check, so a non-master-data id throws even when the expression is
        // empty.
        var masterData = await GetMasterDataAsync(masterDataId);
        if (string.IsNullOrWhiteSpace(command?.Expression))
            return new ExpressionValidationResult { IsValid = false, ErrorMessage = "The expression is empty" };
        // The table name is quoted and the expression wrapped in parentheses, so an expression
        // like a = 1 OR b = 2 stays one condition of the WHERE. A null error means valid.
        var error = await _sourceDataService.GetSqlErrorAsync($"SELECT * FROM {SourceDataService.Quote(masterData.DbTableName)} WHERE ({command.Expression})");
        return new ExpressionValidationResult { IsValid = error == null, ErrorMessage = error };
    }

    /// <summary>
    /// With no container, any role in any specialty counts. Otherwise the container's own specialty
    /// counts, plus its columns' specialties when includeColumnSpecialties is set. A null specialty
    /// is dropped by HasRoleAsync.
    /// </summary>
    public async Task<bool> IsSpecialtyUserAsync(int? dataContainerId = null, bool includeColumnSpecialties = true)
    {
        if (dataContainerId == null)
            return await MyRoles().AnyAsync();
        var (specialtyId, columnSpecialtyIds) = await SpecialtiesOfAsync(dataContainerId.Value);
        return await HasRoleAsync(includeColumnSpecialties ? columnSpecialtyIds.Append(specialtyId) : [specialtyId]);
    }

    public Task<bool> IsUserSpecialtyMemberAsync(int specialtyId) => MyRoles().AnyAsync(u => u.SpecialtyId == specialtyId);

    public Task<bool> IsUserSpecialtyAnyWhereAsync() => MyRoles().AnyAsync();

    /// <summary>
    /// The report id is used as a container id in the owner check.
    /// </summary>
    public Task<bool> IsUserReportOwnerAsync(int reportId) => IsUserDataContainerOwnerAsync(reportId);

    public async Task<bool> IsUserSpecialtyOwnerOrAnyColumnReferentsAsync(int reportId)
    {
        var (specialtyId, columnSpecialtyIds) = await SpecialtiesOfAsync(reportId);
        // Owner counts only in the report's own specialty, and Referent only in a column's
        // specialty. The second query runs only when the first returns false.
        return await HasRoleAsync([specialtyId], SpecialtyUserRole.Owner) || await HasRoleAsync(columnSpecialtyIds, SpecialtyUserRole.Referent);
    }

    /// <summary>
    /// False when the container has no specialty or does not exist, since the null id is dropped.
    /// </summary>
    public async Task<bool> IsUserDataContainerOwnerAsync(int dataContainerId) =>
        await HasRoleAsync([(await SpecialtiesOfAsync(dataContainerId)).SpecialtyId], SpecialtyUserRole.Owner);

    /// <summary>The user's roles in the container's specialty and its columns' specialties.</summary>
    public async Task<List<SpecialtyUserRole>> GetCurrentUserSpecialtyUserRolesForDataContainerAsync(int dataContainerId)
    {
        var (specialtyId, columnSpecialtyIds) = await SpecialtiesOfAsync(dataContainerId);
        // A null specialty in the list matches no row. Roles come back distinct and in enum order,
        // Owner before Referent; an empty list means no role.
        var ids = columnSpecialtyIds.Append(specialtyId).ToList();
        return await MyRoles().Where(u => ids.Contains(u.SpecialtyId)).Select(u => u.Role).Distinct().OrderBy(r => r).ToListAsync();
    }

    public Task<List<SpecialtyListItemDto>> GetCurrentUserSpecialtiesAsync()
    {
        // Not run here: it becomes a subquery of the Specialties query, so only one database call
        // is made.
        var mine = MyRoles().Select(u => u.SpecialtyId);
        return _db.Specialties.AsNoTracking().Where(s => mine.Contains(s.Id)).OrderBy(s => s.Order).ThenBy(s => s.Name).ToListAsync();
    }

    private IQueryable<SpecialtyUser> MyRoles()
    {
        // Without a signed-in name the condition is false for every row, so every role check
        // returns false and every role list is empty.
        var userName = _currentUserProvider.User?.Identity?.Name;
        return _db.SpecialtyUsers.AsNoTracking().Where(u => userName != null && u.UserName == userName);
    }

    private Task<bool> HasRoleAsync(IEnumerable<int?> specialtyIds, SpecialtyUserRole? role = null)
    {
        // Nulls are removed first, so a container or column with no specialty grants nothing, and
        // a null role accepts any role. Example: ids [null, 3] with Owner asks for an Owner row in
        // specialty 3.
        var ids = specialtyIds.Where(id => id.HasValue).Select(id => id.Value).ToList();
        return MyRoles().AnyAsync(u => ids.Contains(u.SpecialtyId) && (role == null || u.Role == role));
    }

    /// <summary>The container's specialty and its columns' specialties.</summary>
    private async Task<(int? SpecialtyId, List<int?> ColumnSpecialtyIds)> SpecialtiesOfAsync(int dataContainerId)
    {
        // FirstOrDefaultAsync gives null both for a missing container and for one with no
        // specialty.
        var specialtyId = await _db.SourceDataDefinitions.IgnoreAutoIncludes().Where(d => d.Id == dataContainerId).Select(d => d.SpecialtyId).FirstOrDefaultAsync();
        // Only columns with a specialty count, and each specialty appears once.
        var columnSpecialtyIds = await _db.SourceDataColumns.Where(c => c.SourceDataDefinitionId == dataContainerId && c.SpecialtyId != null)
            .Select(c => c.SpecialtyId).Distinct().ToListAsync();
        return (specialtyId, columnSpecialtyIds);
    }

    private async Task<SourceDataDefinition> GetMasterDataAsync(int masterDataId)
    {
        // NoFilter asks for every column, not only those of the current user's specialties.
        var definition = await _definitionService.GetSourceDataDefinitionAsync(masterDataId, SpecialtyFilterContext.NoFilter());
        return definition.DataContainerType == DataContainerType.MasterData ? definition
            : throw new ArgumentException($"Data container {masterDataId} is not master data");
    }

    /// <summary>
    /// Tracked, so callers can change the returned entity and save it; throws ArgumentException for
    /// an unknown id.
    /// </summary>
    private async Task<SpecialtyListItemDto> FindAsync(int specialtyId) =>
        await _db.Specialties.FirstOrDefaultAsync(s => s.Id == specialtyId) ?? throw new ArgumentException($"Specialty {specialtyId} does not exist");

    /// <summary>
    /// Returns the trimmed name to store. The duplicate check skips specialtyId, which is 0 for a
    /// new specialty.
    /// </summary>
    private async Task<string> CheckedNameAsync(string name, int specialtyId)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("The specialty name is empty");
        if (await SpecialtyExistsExceptThisAsync(name, specialtyId))
            throw new ArgumentException($"A specialty named '{name.Trim()}' already exists");
        return name.Trim();
    }
}
