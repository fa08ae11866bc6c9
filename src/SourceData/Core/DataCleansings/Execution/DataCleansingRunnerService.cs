/*
 * Runs one data cleansing against its container's row table and records what failed.
 * CleanDataAsync loads the cleansing with its properties and rules, then saves an execution row
 * first, so that its generated Id exists before any error points at it. For each property it sends
 * one SQL query that selects the rows failing the property's check, together with every rule's
 * expression computed for those rows. It stores each returned row as an error with one proposal
 * per rule. A second save writes the errors, ErrorCount and FinishedAt together.
 */
using System.Globalization;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.DataCleansings.Configuration;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using static ElnoVel.SourceData.Data.SourceDataService;

namespace ElnoVel.SourceData.DataCleansings.Execution;

public enum CleansingRunnerMode
{
    Manually = 0,
    Scheduled = 1
}

/// <summary>
/// One run of a cleansing. FinishedAt stays null until every property has been processed.
/// ErrorCount is the total number of failing rows summed over all properties.
/// </summary>
public class DataCleansingExecution
{
    public int Id { get; set; }
    public int DataCleansingId { get; set; }
    public CleansingRunnerMode Mode { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public int ErrorCount { get; set; }
}

/// <summary>A row whose value broke a property's check in one run, with each rule's proposal and the rule chosen, if any.</summary>
public class DataCleansingError
{
    public int Id { get; set; }
    public int DataCleansingExecutionId { get; set; }
    public int DataCleansingPropertyId { get; set; }
    public string ColumnName { get; set; }
    public long RowId { get; set; }
    public string OriginalValue { get; set; }
    public int? SelectedRuleId { get; set; }
    /// <summary>
    /// One entry per rule of the property, in rule Id order. The configuration below stores the
    /// list as JSON inside the error row.
    /// </summary>
    public List<DataCleansingProposal> Proposals { get; set; } = new();
}

public class DataCleansingProposal
{
    public int RuleId { get; set; }
    public string Value { get; set; }
}

public class DataCleansingExecutionConfiguration : IEntityTypeConfiguration<DataCleansingExecution>, IEntityTypeConfiguration<DataCleansingError>
{
    public void Configure(EntityTypeBuilder<DataCleansingExecution> builder) =>
        builder.HasOne<DataCleansing>().WithMany().HasForeignKey(e => e.DataCleansingId);

    public void Configure(EntityTypeBuilder<DataCleansingError> builder)
    {
        builder.HasOne<DataCleansingExecution>().WithMany().HasForeignKey(e => e.DataCleansingExecutionId);
        // Proposals have no table of their own: they are owned by the error and serialized as a
        // JSON column.
        builder.OwnsMany(e => e.Proposals, p => p.ToJson());
    }
}

public interface IDataCleansingRunnerService
{
    Task CleanDataAsync(int id, CleansingRunnerMode mode);
}

public class DataCleansingRunnerService : IDataCleansingRunnerService
{
    private readonly SourceDataDbContext _db;
    private readonly ISourceDataDefinitionService _definitions;
    private readonly ISourceDataService _rows;

    public DataCleansingRunnerService(SourceDataDbContext db, ISourceDataDefinitionService definitions, ISourceDataService rows)
    {
        _db = db;
        _definitions = definitions;
        _rows = rows;
    }

    /// <summary>Records an execution and, for each row and property whose check fails, an error with each rule's proposal.</summary>
    public async Task CleanDataAsync(int id, CleansingRunnerMode mode)
    {
        // Found turns a missing cleansing into a KeyNotFoundException. AsNoTracking keeps the
        // loaded cleansing out of both saves below.
        var cleansing = Found(await _db.DataCleansings.AsNoTracking().Include(c => c.Properties).ThenInclude(p => p.Rules).FirstOrDefaultAsync(c => c.Id == id), id);
        // The definition gives the table name and the exact column spellings that ColumnOf checks
        // the property names against.
        var definition = await _definitions.GetSourceDataDefinitionAsync(cleansing.DataContainerId, SpecialtyFilterContext.NoFilter());
        var execution = new DataCleansingExecution { DataCleansingId = id, Mode = mode, StartedAt = DateTime.UtcNow };
        _db.DataCleansingExecutions.Add(execution);
        // Saved here so that execution.Id is generated before the errors below copy it. If a later
        // step throws, this row stays saved with FinishedAt null.
        await _db.SaveChangesAsync();
        foreach (var property in cleansing.Properties.OrderBy(p => p.Id))
        {
            // Throws ArgumentException when the container has no such column, which ends the run
            // before the second save.
            var column = ColumnOf(definition, property.ColumnName);
            var rules = property.Rules.OrderBy(r => r.Id).ToList();
            // The index i ties each SQL alias back to its rule in the ordered list. With two rules
            // this yields ", (expr0) AS [_rule0], (expr1) AS [_rule1]".
            var proposals = string.Concat(rules.Select((r, i) => $", ({r.Expression}) AS [_rule{i}]"));
            // Property.Check is a SQL condition. A row whose check evaluates to NULL is not
            // returned either, because NOT of NULL is NULL in SQL.
            var failing = await _rows.QueryAsync($"SELECT [Id], {Quote(column)} AS [_value]{proposals} " +
                $"FROM {Quote(definition.DbTableName)} WHERE NOT ({property.Check})");
            _db.DataCleansingErrors.AddRange(failing.Select(row => new DataCleansingError
            {
                DataCleansingExecutionId = execution.Id, DataCleansingPropertyId = property.Id, ColumnName = column,
                RowId = Convert.ToInt64(row["Id"]), OriginalValue = Text(row["_value"]),
                Proposals = rules.Select((r, i) => new DataCleansingProposal { RuleId = r.Id, Value = Text(row["_rule" + i]) }).ToList()
            }));
            // Adds this property's failing rows to the running total.
            execution.ErrorCount += failing.Count;
        }
        execution.FinishedAt = DateTime.UtcNow;
        // Writes all added errors along with the final ErrorCount and FinishedAt in one save.
        await _db.SaveChangesAsync();
    }

    /// <summary>The definition's spelling of the column; throws for a name the container lacks.</summary>
    public static string ColumnOf(SourceDataDefinition definition, string name) =>
        definition.Columns.FirstOrDefault(c => string.Equals(c.DbColumnName, name, StringComparison.OrdinalIgnoreCase))?.DbColumnName
        ?? throw new ArgumentException($"Data container {definition.Id} has no column '{name}'");

    /// <summary>
    /// Returns the value when it is not null, otherwise throws using the type name, e.g.
    /// "DataCleansing 5 does not exist".
    /// </summary>
    public static T Found<T>(T value, object id) where T : class => value ?? throw new KeyNotFoundException($"{typeof(T).Name} {id} does not exist");

    /// <summary>
    /// Invariant culture keeps numbers and dates in one spelling whatever the server culture, e.g.
    /// 1.5 stays "1.5". Null stays null.
    /// </summary>
    private static string Text(object value) => value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
}
