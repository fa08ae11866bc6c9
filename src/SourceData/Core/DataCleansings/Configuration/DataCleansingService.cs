using DevExtreme.AspNet.Data;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.DataCleansings.Execution;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using Microsoft.EntityFrameworkCore;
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

public class DataCleansingService(SourceDataDbContext db, ISourceDataDefinitionService definitions, ISourceDataService rows) : IDataCleansingService
{
    private IQueryable<DataCleansing> Cleansings => db.DataCleansings.Include(c => c.Properties).ThenInclude(p => p.Rules);

    public async Task<DataCleansing> GetDataCleansingAsync(int id) => Found(await Cleansings.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id), id);

    public Task<List<DataCleansing>> GetDataCleansingListAsync(int dataContainerId) =>
        Cleansings.AsNoTracking().Where(c => c.DataContainerId == dataContainerId).OrderBy(c => c.Name).ToListAsync();

    public async Task<int> AddDataCleansingAsync(AddDataCleansingCommand command)
    {
        if (!await definitions.HasOperation(command.DataContainerId, DataContainerOperation.DataCleansing))
            throw new InvalidOperationException($"Data container {command.DataContainerId} lacks the DataCleansing operation");
        var cleansing = new DataCleansing { DataContainerId = command.DataContainerId, Name = command.Name };
        db.DataCleansings.Add(cleansing);
        await db.SaveChangesAsync();
        return cleansing.Id;
    }

    public async Task ModifyDataCleansingAsync(ModifyDataCleansingCommand command)
    {
        Found(await db.DataCleansings.FindAsync(command.Id), command.Id).Name = command.Name;
        await db.SaveChangesAsync();
    }

    public Task RemoveDataCleansingAsync(int id) => db.DataCleansings.Where(c => c.Id == id).ExecuteDeleteAsync();

    public async Task<int> AddDataCleansingPropertyAsync(AddDataCleansingPropertyCommand command)
    {
        var property = new DataCleansingProperty { DataCleansingId = command.DataCleansingId };
        db.DataCleansingProperties.Add(await SetAsync(property, command));
        await db.SaveChangesAsync();
        return property.Id;
    }

    public async Task ModifyDataCleansingPropertyAsync(ModifyDataCleansingPropertyCommand command)
    {
        var property = Found(await db.DataCleansingProperties.Include(p => p.Rules).FirstOrDefaultAsync(p => p.Id == command.Id), command.Id);
        await SetAsync(property, command);
        await db.SaveChangesAsync();
    }

    public Task<List<SourceDataDefinition>> GetAllEnabledSourceDataContainerAsync() =>
        db.SourceDataDefinitions.AsNoTracking().Where(d => d.Operations.Contains(DataContainerOperation.DataCleansing)).OrderBy(d => d.Name).ToListAsync();

    public Task<List<DataCleansingExecution>> GetDataCleansingExecutionsAsync(int id) =>
        db.DataCleansingExecutions.AsNoTracking().Where(e => e.DataCleansingId == id).OrderByDescending(e => e.Id).ToListAsync();

    public async Task<DataCleansingExecution> GetDataCleansingExecutionAsync(int executionId) =>
        Found(await db.DataCleansingExecutions.FindAsync(executionId), executionId);

    /// <summary>The errors of the cleansing's latest execution, sorted by the named error properties, skipped and taken.</summary>
    public async Task<List<DataCleansingError>> GetDataCleansingErrorsAsync(int id, DataSourceLoadOptionsBase loadOptions)
    {
        var executionId = await LatestExecutionIdAsync(id);
        var query = db.DataCleansingErrors.AsNoTracking().Where(e => e.DataCleansingExecutionId == executionId).OrderBy(e => 0);
        foreach (var sort in loadOptions.Sort ?? [])
            query = sort.Desc ? query.ThenByDescending(e => EF.Property<object>(e, sort.Selector)) : query.ThenBy(e => EF.Property<object>(e, sort.Selector));
        var page = query.ThenBy(e => e.Id).Skip(loadOptions.Skip);
        return await (loadOptions.Take > 0 ? page.Take(loadOptions.Take) : page).ToListAsync();
    }

    public Task SelectRuleAsResultAsync(int id, int errorId, int ruleId) => ChooseAsync(id, errorId, ruleId);

    public Task ClearSelectedRuleAsResultAsync(int id, int errorId, int ruleId) => ChooseAsync(id, errorId, null);

    public Task SelectRuleAsResultAsync(long rowId, int ruleId) => ChooseForRowAsync(rowId, ruleId, true);

    public Task ClearSelectedRuleAsResultAsync(long rowId, int ruleId) => ChooseForRowAsync(rowId, ruleId, false);

    private async Task<DataCleansingProperty> SetAsync(DataCleansingProperty property, AddDataCleansingPropertyCommand command)
    {
        var cleansing = Found(await db.DataCleansings.FindAsync(property.DataCleansingId), property.DataCleansingId);
        property.ColumnName = ColumnOf(await DefinitionAsync(cleansing.DataContainerId), command.ColumnName);
        property.Check = command.Check;
        property.Rules = command.Rules.Select(r => new DataCleansingRule { Name = r.Name, Expression = r.Expression }).ToList();
        return property;
    }

    private Task<SourceDataDefinition> DefinitionAsync(int dataContainerId) =>
        definitions.GetSourceDataDefinitionAsync(dataContainerId, SpecialtyFilterContext.NoFilter());

    private Task<int> LatestExecutionIdAsync(int id) =>
        db.DataCleansingExecutions.Where(e => e.DataCleansingId == id).OrderByDescending(e => e.Id).Select(e => e.Id).FirstOrDefaultAsync();

    /// <summary>Acts on the error of the row for the rule's property in the latest execution of the rule's cleansing.</summary>
    private async Task ChooseForRowAsync(long rowId, int ruleId, bool select)
    {
        var property = Found(await db.DataCleansingProperties.FirstOrDefaultAsync(p => p.Rules.Any(r => r.Id == ruleId)), ruleId);
        var executionId = await LatestExecutionIdAsync(property.DataCleansingId);
        var error = Found(await db.DataCleansingErrors.FirstOrDefaultAsync(e =>
            e.DataCleansingExecutionId == executionId && e.DataCleansingPropertyId == property.Id && e.RowId == rowId), rowId);
        await ChooseAsync(property.DataCleansingId, error.Id, select ? ruleId : null);
    }

    /// <summary>Writes the rule's proposal into the row, or with no rule the original value, and records the choice.</summary>
    private async Task ChooseAsync(int id, int errorId, int? ruleId)
    {
        var error = Found(await db.DataCleansingErrors.FirstOrDefaultAsync(e =>
            e.Id == errorId && db.DataCleansingExecutions.Any(x => x.Id == e.DataCleansingExecutionId && x.DataCleansingId == id)), errorId);
        var value = ruleId == null ? error.OriginalValue : Found(error.Proposals.FirstOrDefault(p => p.RuleId == ruleId), ruleId).Value;
        var cleansing = Found(await db.DataCleansings.FindAsync(id), id);
        await rows.UpdateRowAsync(await DefinitionAsync(cleansing.DataContainerId), error.RowId, new Dictionary<string, object> { [error.ColumnName] = value });
        error.SelectedRuleId = ruleId;
        await db.SaveChangesAsync();
    }
}
