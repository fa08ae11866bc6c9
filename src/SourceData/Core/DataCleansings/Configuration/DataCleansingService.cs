/*
 * Manages cleansings, their checked properties and rules, and reads their executions and the
 * errors those executions found. Choosing a rule for an error writes that rule's proposed value,
 * or the original value when the choice is cleared, into the container row through
 * ISourceDataService.UpdateRowAsync, which first records history. After the row write, the choice
 * is stored on the error as SelectedRuleId. Row-based calls first resolve the error from the rule
 * and the row in the cleansing's latest execution, then take the same path.
 */
using DevExtreme.AspNet.Data;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.DataCleansings.Execution;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using static ElnoVel.SourceData.DataCleansings.Execution.DataCleansingRunnerService;

namespace ElnoVel.SourceData.DataCleansings.Configuration;

public interface IDataCleansingService
{
    Task<DataCleansing> GetDataCleansingAsync(int id);
    Task<List<DataCleansing>> GetDataCleansingListAsync(int dataContainerId);
    Task<int> AddDataCleansingAsync(AddDataCleansingCommand command);
    Task ModifyDataCleansingAsync(ModifyDataCleansingCommand command);
    Task RemoveDataCleansingAsync(int id);
    Task<int> AddDataCleansingPropertyAsync(AddDataCleansingPropertyCommand command);
    Task ModifyDataCleansingPropertyAsync(ModifyDataCleansingPropertyCommand command);
    Task<List<SourceDataDefinition>> GetAllEnabledSourceDataContainerAsync();
    Task<List<DataCleansingExecution>> GetDataCleansingExecutionsAsync(int id);
    Task<DataCleansingExecution> GetDataCleansingExecutionAsync(int executionId);
    Task<List<DataCleansingError>> GetDataCleansingErrorsAsync(int id, DataSourceLoadOptionsBase loadOptions);
    Task SelectRuleAsResultAsync(int id, int errorId, int ruleId);
    Task ClearSelectedRuleAsResultAsync(int id, int errorId, int ruleId);
    Task SelectRuleAsResultAsync(long rowId, int ruleId);
    Task ClearSelectedRuleAsResultAsync(long rowId, int ruleId);
}

public class DataCleansingService : IDataCleansingService
{
    private readonly SourceDataDbContext _db;
    private readonly ISourceDataDefinitionService _definitions;
    /// <summary>
    /// This service writes row values back to container tables; the context holds cleansings,
    /// executions and errors.
    /// </summary>
    private readonly ISourceDataService _rows;

    public DataCleansingService(SourceDataDbContext db, ISourceDataDefinitionService definitions, ISourceDataService rows)
    {
        _db = db;
        _definitions = definitions;
        _rows = rows;
    }

    /// <summary>
    /// Eager-loads properties and their rules so that readers get the whole cleansing in one query.
    /// </summary>
    private IQueryable<DataCleansing> Cleansings => _db.DataCleansings.Include(c => c.Properties).ThenInclude(p => p.Rules);

    public async Task<DataCleansing> GetDataCleansingAsync(int id) => Found(await Cleansings.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id), id);

    public Task<List<DataCleansing>> GetDataCleansingListAsync(int dataContainerId) =>
        Cleansings.AsNoTracking().Where(c => c.DataContainerId == dataContainerId).OrderBy(c => c.Name).ToListAsync();

    public async Task<int> AddDataCleansingAsync(AddDataCleansingCommand command)
    {
        // Cleansings can be attached only to containers that list the DataCleansing operation.
        if (!await _definitions.HasOperation(command.DataContainerId, DataContainerOperation.DataCleansing))
            throw new InvalidOperationException($"Data container {command.DataContainerId} lacks the DataCleansing operation");
        var cleansing = new DataCleansing { DataContainerId = command.DataContainerId, Name = command.Name };
        _db.DataCleansings.Add(cleansing);
        await _db.SaveChangesAsync();
        return cleansing.Id;
    }

    public async Task ModifyDataCleansingAsync(ModifyDataCleansingCommand command)
    {
        Found(await _db.DataCleansings.FindAsync(command.Id), command.Id).Name = command.Name;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// ExecuteDeleteAsync deletes in the database directly, without loading the cleansing or
    /// touching tracked entities.
    /// </summary>
    public Task RemoveDataCleansingAsync(int id) => _db.DataCleansings.Where(c => c.Id == id).ExecuteDeleteAsync();

    public async Task<int> AddDataCleansingPropertyAsync(AddDataCleansingPropertyCommand command)
    {
        var property = new DataCleansingProperty { DataCleansingId = command.DataCleansingId };
        // SetAsync fills in the column, check and rules before the insert; the property's Id is
        // known only after SaveChangesAsync.
        _db.DataCleansingProperties.Add(await SetAsync(property, command));
        await _db.SaveChangesAsync();
        return property.Id;
    }

    public async Task ModifyDataCleansingPropertyAsync(ModifyDataCleansingPropertyCommand command)
    {
        // The rules are loaded so that SetAsync replaces the tracked list and does not add
        // alongside rules it cannot see.
        var property = Found(await _db.DataCleansingProperties.Include(p => p.Rules).FirstOrDefaultAsync(p => p.Id == command.Id), command.Id);
        await SetAsync(property, command);
        await _db.SaveChangesAsync();
    }

    public Task<List<SourceDataDefinition>> GetAllEnabledSourceDataContainerAsync() =>
        _db.SourceDataDefinitions.AsNoTracking().Where(d => d.Operations.Contains(DataContainerOperation.DataCleansing)).OrderBy(d => d.Name).ToListAsync();

    public Task<List<DataCleansingExecution>> GetDataCleansingExecutionsAsync(int id) =>
        _db.DataCleansingExecutions.AsNoTracking().Where(e => e.DataCleansingId == id).OrderByDescending(e => e.Id).ToListAsync();

    public async Task<DataCleansingExecution> GetDataCleansingExecutionAsync(int executionId) =>
        Found(await _db.DataCleansingExecutions.FindAsync(executionId), executionId);

    /// <summary>The errors of the cleansing's latest execution, filtered and sorted by the named error properties, skipped and taken.</summary>
    public async Task<List<DataCleansingError>> GetDataCleansingErrorsAsync(int id, DataSourceLoadOptionsBase loadOptions)
    {
        // This is 0 when the cleansing has never been executed.
        var executionId = await LatestExecutionIdAsync(id);
        var errors = _db.DataCleansingErrors.AsQueryable();
        if (loadOptions.Filter is { Count: > 0 })
        {
            // The rows' filter, over the error's fields as columns.
            var fields = new SourceDataDefinition { Columns = typeof(DataCleansingError).GetProperties().Select(p => new SourceDataColumn { DbColumnName = p.Name }).ToList() };
            var parameters = new Dictionary<string, object>();
            var where = SourceDataService.FilterSql(fields, JArray.FromObject(loadOptions.Filter), parameters);
            // FilterSql produces raw SQL over the errors table. The LINQ below is composed on top
            // of it, so the execution filter still applies.
            errors = _db.DataCleansingErrors.FromSqlRaw("SELECT * FROM [DataCleansingErrors] WHERE " + where,
                parameters.Select(p => new SqliteParameter("@" + p.Key, p.Value)).ToArray());
        }
        // The constant OrderBy only creates an ordered query, so that every grid sort, selected by
        // property name, can be added with ThenBy.
        var query = errors.AsNoTracking().Where(e => e.DataCleansingExecutionId == executionId).OrderBy(e => 0);
        foreach (var sort in loadOptions.Sort ?? [])
            query = sort.Desc ? query.ThenByDescending(e => EF.Property<object>(e, sort.Selector)) : query.ThenBy(e => EF.Property<object>(e, sort.Selector));
        // Id is the final tie-breaker, so pages keep a fixed order between requests. A Take of
        // zero or less returns all rows after Skip.
        var page = query.ThenBy(e => e.Id).Skip(loadOptions.Skip);
        return await (loadOptions.Take > 0 ? page.Take(loadOptions.Take) : page).ToListAsync();
    }

    public Task SelectRuleAsResultAsync(int id, int errorId, int ruleId) => ChooseAsync(id, errorId, ruleId);

    public Task ClearSelectedRuleAsResultAsync(int id, int errorId, int ruleId) => ChooseAsync(id, errorId, null);

    public Task SelectRuleAsResultAsync(long rowId, int ruleId) => ChooseForRowAsync(rowId, ruleId, true);

    public Task ClearSelectedRuleAsResultAsync(long rowId, int ruleId) => ChooseForRowAsync(rowId, ruleId, false);

    /// <summary>
    /// Shared by add and modify because the modify command derives from the add command. The column
    /// name is checked against the container's full definition. The rules are rebuilt from name and
    /// expression only, so any ids given in the command are dropped.
    /// </summary>
    private async Task<DataCleansingProperty> SetAsync(DataCleansingProperty property, AddDataCleansingPropertyCommand command)
    {
        var cleansing = Found(await _db.DataCleansings.FindAsync(property.DataCleansingId), property.DataCleansingId);
        property.ColumnName = ColumnOf(await DefinitionAsync(cleansing.DataContainerId), command.ColumnName);
        property.Check = command.Check;
        property.Rules = command.Rules.Select(r => new DataCleansingRule { Name = r.Name, Expression = r.Expression }).ToList();
        return property;
    }

    private Task<SourceDataDefinition> DefinitionAsync(int dataContainerId) =>
        _definitions.GetSourceDataDefinitionAsync(dataContainerId, SpecialtyFilterContext.NoFilter());

    /// <summary>
    /// The highest execution Id is treated as the latest.
    /// </summary>
    private Task<int> LatestExecutionIdAsync(int id) =>
        _db.DataCleansingExecutions.Where(e => e.DataCleansingId == id).OrderByDescending(e => e.Id).Select(e => e.Id).FirstOrDefaultAsync();

    /// <summary>Acts on the error of the row for the rule's property in the latest execution of the rule's cleansing.</summary>
    private async Task ChooseForRowAsync(long rowId, int ruleId, bool select)
    {
        // Finds the property that owns the rule, which also identifies the cleansing.
        var property = Found(await _db.DataCleansingProperties.FirstOrDefaultAsync(p => p.Rules.Any(r => r.Id == ruleId)), ruleId);
        var executionId = await LatestExecutionIdAsync(property.DataCleansingId);
        var error = Found(await _db.DataCleansingErrors.FirstOrDefaultAsync(e =>
            e.DataCleansingExecutionId == executionId && e.DataCleansingPropertyId == property.Id && e.RowId == rowId), rowId);
        await ChooseAsync(property.DataCleansingId, error.Id, select ? ruleId : null);
    }

    /// <summary>Writes the rule's proposal into the row, or with no rule the original value, and records the choice.</summary>
    private async Task ChooseAsync(int id, int errorId, int? ruleId)
    {
        // The error must belong to an execution of this cleansing, so an error id from another
        // cleansing is not found.
        var error = Found(await _db.DataCleansingErrors.FirstOrDefaultAsync(e =>
            e.Id == errorId && _db.DataCleansingExecutions.Any(x => x.Id == e.DataCleansingExecutionId && x.DataCleansingId == id)), errorId);
        // With no rule the original value is restored; otherwise the proposal made by that rule is
        // used.
        var value = ruleId == null ? error.OriginalValue : Found(error.Proposals.FirstOrDefault(p => p.RuleId == ruleId), ruleId).Value;
        var cleansing = Found(await _db.DataCleansings.FindAsync(id), id);
        // The row is written before the choice is recorded. If the update throws, SelectedRuleId
        // stays unchanged.
        await _rows.UpdateRowAsync(await DefinitionAsync(cleansing.DataContainerId), error.RowId, new Dictionary<string, object> { [error.ColumnName] = value });
        // Null records that the choice was cleared.
        error.SelectedRuleId = ruleId;
        await _db.SaveChangesAsync();
    }
}
