/*
 * Turns a transformation's stored steps into one SQLite SELECT and runs it for previews, column
 * lists, filter value lists and expression checks. ComposeStepsAsync starts with nothing. Each
 * step, in Order, then wraps the SELECT built so far as a subquery aliased t and carries the list
 * of result columns that later steps look names up in. Merge, TableMerge and Union compose their
 * second source the same way and alias it s. The set of transformations being composed travels
 * along, so a source chain that leads back to itself is refused. Merge + ExtractColumns pairs are
 * turned into TableMerge steps only when both versions return the same rows.
 */
using ElnoVel.SourceData.Abstractions.Contract;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Transformation.DTOs;
using ElnoVel.SourceData.Transformation.Exceptions;
using ElnoVel.SourceData.Transformation.Steps;
using ElnoVel.SourceData.Transformation.Steps.ComputedColumn;
using ElnoVel.SourceData.Transformation.Steps.Custom;
using ElnoVel.SourceData.Transformation.Steps.ExtractColumns;
using ElnoVel.SourceData.Transformation.Steps.FilterRows;
using ElnoVel.SourceData.Transformation.Steps.GroupBy;
using ElnoVel.SourceData.Transformation.Steps.Merge;
using ElnoVel.SourceData.Transformation.Steps.RawSql;
using ElnoVel.SourceData.Transformation.Steps.SelectColumns;
using ElnoVel.SourceData.Transformation.Steps.StoreToDataContainer;
using ElnoVel.SourceData.Transformation.Steps.TableMerge;
using ElnoVel.SourceData.Transformation.Steps.Union;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StepType = ElnoVel.SourceData.Transformation.DTOs.TransformationStepType;

namespace ElnoVel.SourceData.Transformation;

/// <summary>What turning a transformation's Merge + ExtractColumns pairs into TableMerge steps gives, or why its run fails.</summary>
public class TableMergeMigrationResult
{
    public int TransformationId { get; set; }
    public string TransformationName { get; set; }
    /// <summary>
    /// One per Merge + ExtractColumns pair turned into one TableMerge step.
    /// </summary>
    public int ConvertedStepCount { get; set; }
    /// <summary>
    /// True also when nothing was converted; false, with ErrorMessages, when running or comparing
    /// the rows fails.
    /// </summary>
    public bool Succeeded { get; set; }
    public List<string> ErrorMessages { get; set; } = new();
}

public partial interface ITransformationService
{
    Task<TransformationStepRunnerResult> GetTransformationResultAsync(int id, int? stepId, int? rowCountLimit);
    Task<TransformationStepRunnerResult> GetTransformationPreviewResultAsync(int id, int? stepId, int? rowCountLimit);
    Task<DataTableDefinition> GetDataTableDefinitionForTransformationStepAsync(int id, int? stepId);
    Task<DataTableDefinition> GetDataTableDefintionBeforeTransformationStepAsync(int id, int stepId);
    Task<DataTableDefinition> BuildDataTableDefinitionForDataSource(int id, DataTransformationDataSourceType dataSourceType,
        int? dataContainerId, int? dataSourceTransformationId);
    Task<List<object>> GetFilterListForTransformationColumn(int id, int stepId, string columnDisplayedName, string columnPrefix, bool getPreviousStep);
    Task<ExpressionValidationResult> ValidateFilterRowsExpressionAsync(ValidateFilterRowsExpression command);
    Task<ExpressionValidationResult> ValidateComputedColumnExpressionAsync(ValidateComputedColumnExpression command);
    Task<DataTableDefinition> GetTableColumnsFromRawSqlSelectResultAsync(string sql);
    Task<TableMergeMigrationResult> ConvertMergeAndExtractColumnsStepsToTableMergeStepsByUserAsync(int id);
    Task<List<TableMergeMigrationResult>> ValidateTableMergeTransformationsAsync();
    Task<List<TableMergeMigrationResult>> GetTableMergeMigrationResultAsync();
}

public partial class TransformationService
{
    /// <summary>A composed SELECT and its result columns with the types known for them.</summary>
    private record Composed(string Sql, List<DataTableColumnDefinition> Columns);

    /// <summary>
    /// Same as the preview: both run the same composed SELECT.
    /// </summary>
    public Task<TransformationStepRunnerResult> GetTransformationResultAsync(int id, int? stepId, int? rowCountLimit) =>
        GetTransformationPreviewResultAsync(id, stepId, rowCountLimit);

    public async Task<TransformationStepRunnerResult> GetTransformationPreviewResultAsync(int id, int? stepId, int? rowCountLimit)
    {
        // Columns are reported by their SQL names, not displayed names; a null limit returns every
        // row.
        var composed = await ComposeAsync(id, stepId);
        return new() { Succeeded = true, DataTable = new() { Columns = composed.Columns.Select(c => c.Name).ToList(), Rows = await RowsAsync(composed.Sql, rowCountLimit) } };
    }

    public async Task<DataTableDefinition> GetDataTableDefinitionForTransformationStepAsync(int id, int? stepId) => new() { Columns = (await ComposeAsync(id, stepId)).Columns };

    /// <summary>
    /// For the Source step there are no earlier steps, so the result has no columns.
    /// </summary>
    public async Task<DataTableDefinition> GetDataTableDefintionBeforeTransformationStepAsync(int id, int stepId) => new() { Columns = (await ComposeAsync(id, stepId, true)).Columns };

    /// <summary>
    /// The path starts with id, so choosing a transformation source that reads back into this
    /// transformation is refused as a cycle.
    /// </summary>
    public async Task<DataTableDefinition> BuildDataTableDefinitionForDataSource(int id, DataTransformationDataSourceType dataSourceType, int? dataContainerId, int? dataSourceTransformationId) =>
        new() { Columns = (await SourceAsync(new() { DataSourceType = dataSourceType, DataContainerId = dataContainerId, TransformationId = dataSourceTransformationId }, new() { id })).Columns };

    /// <summary>The distinct values after the step (before it with getPreviousStep) of the column displayed as prefix + name.</summary>
    public async Task<List<object>> GetFilterListForTransformationColumn(int id, int stepId, string columnDisplayedName, string columnPrefix, bool getPreviousStep)
    {
        // getPreviousStep reads the step's input instead of its result.
        var composed = await ComposeAsync(id, stepId, getPreviousStep);
        var name = columnPrefix + columnDisplayedName;
        // Matched first by displayed name, then by SQL name; e.g. prefix c_ and City find the
        // merged column displayed as c_City.
        var column = composed.Columns.FirstOrDefault(c => string.Equals(c.DisplayedName, name, StringComparison.OrdinalIgnoreCase)) ?? Find(composed.Columns, name);
        // Sorted by the value; in SQLite, nulls sort first.
        return (await _sourceDataService.QueryAsync($"SELECT DISTINCT t.{Q(column.Name)} AS [Value] FROM ({composed.Sql}) AS t ORDER BY 1")).Select(r => r["Value"]).ToList();
    }

    /// <summary>
    /// The expression reads the input rows as t; with a StepId the input is the steps before that
    /// step.
    /// </summary>
    public Task<ExpressionValidationResult> ValidateFilterRowsExpressionAsync(ValidateFilterRowsExpression command) =>
        CheckAsync(command.TransformationId, command.StepId, input => $"SELECT t.* FROM ({input}) AS t WHERE ({Statement(command.Expression, "The expression")})");

    public Task<ExpressionValidationResult> ValidateComputedColumnExpressionAsync(ValidateComputedColumnExpression command) =>
        CheckAsync(command.TransformationId, command.StepId, input => $"SELECT ({Statement(command.Expression, "The expression")}) FROM ({input}) AS t");

    public async Task<DataTableDefinition> GetTableColumnsFromRawSqlSelectResultAsync(string sql) => new() { Columns = await RawColumnsAsync(Statement(sql, "The SQL")) };

    /// <summary>
    /// Loaded with tracking so that a successful conversion can be saved.
    /// </summary>
    public async Task<TableMergeMigrationResult> ConvertMergeAndExtractColumnsStepsToTableMergeStepsByUserAsync(int id) => await ConvertAsync(await LoadAsync(id), true);

    /// <summary>The conversion of every transformation, not stored.</summary>
    public async Task<List<TableMergeMigrationResult>> GetTableMergeMigrationResultAsync()
    {
        var results = new List<TableMergeMigrationResult>();
        // Loaded with tracking, but converted with save false, so nothing is written.
        foreach (var t in await _db.Transformations.Include(t => t.Steps).OrderBy(t => t.Order).ThenBy(t => t.Id).ToListAsync())
            results.Add(await ConvertAsync(t, false));
        return results;
    }

    /// <summary>Runs every transformation with a TableMerge step; answers those that fail.</summary>
    public async Task<List<TableMergeMigrationResult>> ValidateTableMergeTransformationsAsync()
    {
        var failed = new List<TableMergeMigrationResult>();
        // Each run reads every row; only SQLite and validation failures are collected, and any
        // other exception stops the whole check.
        foreach (var t in await _db.Transformations.Where(t => t.Steps.Any(s => s.StepType == StepType.TableMerge)).OrderBy(t => t.Order).ToListAsync())
        {
            try
            {
                await RowsAsync((await ComposeAsync(t.Id)).Sql);
            }
            catch (Exception ex) when (ex is SqliteException or TransformationValidationException)
            {
                failed.Add(new() { TransformationId = t.Id, TransformationName = t.Name, ErrorMessages = { ex.Message } });
            }
        }
        return failed;
    }

    /// <summary>Each Merge followed by an ExtractColumns step of its prefix becomes one TableMerge step taking the extracted
    /// columns under their own names; only when both give the same rows, and stored when save.</summary>
    private async Task<TableMergeMigrationResult> ConvertAsync(DataTransformation transformation, bool save)
    {
        var result = new TableMergeMigrationResult { TransformationId = transformation.Id, TransformationName = transformation.Name };
        var steps = transformation.Steps.OrderBy(s => s.Order).ToList();
        var converted = new List<TransformationStep>();
        for (var i = 0; i < steps.Count; i++)
        {
            // Each copy keeps the original step id so the save can match it. Order is the copy's
            // position, so the Orders close up when a pair becomes one step.
            var copy = new TransformationStep { Id = steps[i].Id, Order = converted.Count, StepType = steps[i].StepType, Settings = steps[i].Settings };
            // Merge settings are read into the TableMerge class, whose Columns start empty; the
            // two prefixes must match ignoring case.
            if (copy.StepType == StepType.Merge && i + 1 < steps.Count && steps[i + 1].StepType == StepType.ExtractColumns
                && Read<AddTableMergeStepCommand>(steps[i]) is var merge && Read<AddExtractColumnsStep>(steps[i + 1]) is var extract
                && string.Equals(merge.ColumnPrefix, extract.ColumnPrefix, StringComparison.OrdinalIgnoreCase))
            {
                (merge.ColumnPrefix, merge.Columns, copy.StepType) = (null, extract.Columns, StepType.TableMerge);
                // The prefix is dropped because ExtractColumns outputs bare names, e.g. Merge with
                // prefix c_ plus ExtractColumns [Name] becomes TableMerge with Columns [Name],
                // giving a column Name.
                copy.Settings = JsonConvert.SerializeObject(merge);
                result.ConvertedStepCount++;
                // Skips the ExtractColumns step; its id is among no copies, so saving removes it.
                i++;
            }
            converted.Add(copy);
        }
        try
        {
            if (result.ConvertedStepCount > 0)
            {
                // Rows are compared as sorted JSON text: row order does not matter, but column
                // names, their order and values do. This catches, for example, input columns
                // already starting with the prefix, which ExtractColumns drops and TableMerge
                // keeps.
                var before = (await RowsAsync((await ComposeStepsAsync(transformation.Id, steps, new())).Sql)).Select(JsonConvert.SerializeObject).Order();
                var after = (await RowsAsync((await ComposeStepsAsync(transformation.Id, converted, new())).Sql)).Select(JsonConvert.SerializeObject).Order();
                if (!before.SequenceEqual(after))
                    throw Invalid("The TableMerge steps would give other rows than the Merge and ExtractColumns steps; nothing was changed.");
                if (save)
                {
                    // Updates the tracked step rows in place: matched steps take the copy's order,
                    // type and settings, and the others are removed.
                    foreach (var step in steps)
                        if (converted.FirstOrDefault(c => c.Id == step.Id) is { } copy)
                            (step.Order, step.StepType, step.Settings) = (copy.Order, copy.StepType, copy.Settings);
                        else
                            _db.TransformationSteps.Remove(step);
                    await _db.SaveChangesAsync();
                }
            }
            result.Succeeded = true;
        }
        catch (Exception ex) when (ex is SqliteException or TransformationValidationException)
        {
            // These failures go into the result instead of being thrown; other exception types
            // still propagate.
            result.ErrorMessages.Add(ex.Message);
        }
        return result;
    }

    /// <summary>Prepares the SELECT made around the input of the step (of the whole transformation when stepId is null).</summary>
    private async Task<ExpressionValidationResult> CheckAsync(int id, int? stepId, Func<string, string> sql)
    {
        try
        {
            // GetSqlErrorAsync gives null for a valid statement; with a StepId the input is the
            // steps before it, otherwise the whole transformation.
            var error = await _sourceDataService.GetSqlErrorAsync(sql((await ComposeAsync(id, stepId, stepId != null)).Sql));
            return new() { IsValid = error == null, ErrorMessage = error };
        }
        catch (TransformationValidationException ex)
        {
            // A failure while composing the input is reported as an invalid result.
            return new() { ErrorMessage = ex.Message };
        }
    }

    /// <summary>The steps up to and including the step (before it when before; all when stepId is null), composed.</summary>
    private async Task<Composed> ComposeAsync(int id, int? stepId = null, bool before = false)
    {
        var steps = (await LoadAsync(id)).Steps.OrderBy(s => s.Order).ToList();
        // A null stepId takes the last step; an unknown one gives -1 and is refused.
        var index = stepId == null ? steps.Count - 1 : steps.FindIndex(s => s.Id == stepId);
        // E.g. steps [Source, SelectColumns, FilterRows] with SelectColumns' id: before gives
        // [Source], otherwise [Source, SelectColumns].
        return index < 0 ? throw Invalid($"Transformation {id} has no step {stepId}.") : await ComposeStepsAsync(id, steps.Take(before ? index : index + 1).ToList(), new());
    }

    /// <summary>Each step wraps the SELECT before it; path holds the transformations being composed, to refuse cycles.</summary>
    private async Task<Composed> ComposeStepsAsync(int id, List<TransformationStep> steps, HashSet<int> path)
    {
        // Refuses a transformation already being composed further up, e.g. A merging B while B's
        // Source reads A.
        if (!path.Add(id))
            throw Invalid($"Transformation {id} reads its own result through its sources.");
        // Starts with no SQL and no columns; the Source step replaces this without reading it.
        var current = new Composed(null, new());
        foreach (var step in steps)
            current = await ApplyAsync(current, step, path);
        // Removed afterwards so the same transformation can serve as a source more than once side
        // by side; only a chain back to itself is refused.
        path.Remove(id);
        return current;
    }

    private async Task<Composed> ApplyAsync(Composed input, TransformationStep step, HashSet<int> path)
    {
        var from = $" FROM ({input.Sql}) AS t";
        // Every input column, kept under its own name.
        var all = Sel(input.Columns);
        switch (step.StepType)
        {
            case StepType.Source:
                // Replaces the input with a data container's columns or another transformation's
                // full result.
                return await SourceAsync(Read<StepDataSource>(step), path);
            case StepType.SelectColumns:
                // Only the listed columns come out, in list order; a blank NewName keeps the
                // column's whole definition, and a rename keeps only its type.
                var selected = Read<AddSelectColumnsStepCommand>(step).Columns.Select(c => (From: Find(input.Columns, c.Name), To: c.NewName?.Trim())).ToList();
                return Result(selected.Select(c => $"t.{Q(c.From.Name)} AS {Q(c.To is null or "" ? c.From.Name : c.To)}"), from,
                    selected.Select(c => c.To is null or "" ? c.From : Column(c.To, c.From.Type)));
            case StepType.GroupBy:
                var groupBy = Read<AddGroupByStepCommand>(step);
                var keys = groupBy.KeyColumns.Select(k => Find(input.Columns, k)).ToList();
                var aggregates = groupBy.Aggregates.Select(a => (Of: Find(input.Columns, a.Column), a.Function, Name: string.IsNullOrWhiteSpace(a.NewName) ? a.Function + a.Column : a.NewName.Trim())).ToList();
                // Keys come first, then aggregates; without keys there is no GROUP BY and the
                // result is one row.
                return Result(Sel(keys).Concat(aggregates.Select(a => $"{a.Function.ToString().ToUpperInvariant()}(t.{Q(a.Of.Name)}) AS {Q(a.Name)}")),
                    from + (keys.Count > 0 ? " GROUP BY " + string.Join(", ", keys.Select(k => "t." + Q(k.Name))) : ""),
                    keys.Concat(aggregates.Select(a => Column(a.Name, a.Function switch { AggregateFunction.Count => DataContainerDataType.Int, AggregateFunction.Avg => DataContainerDataType.Float, _ => a.Of.Type }))));
            case StepType.Merge or StepType.TableMerge:
                var merge = Read<AddTableMergeStepCommand>(step);
                var second = await SourceAsync(merge, path);
                // Checked after the second source is composed, so a missing source is reported
                // first.
                if (merge.JoinColumns.Count == 0 || step.StepType == StepType.TableMerge && merge.Columns.Count == 0)
                    throw Invalid($"The {step.StepType} step needs join columns{(step.StepType == StepType.Merge ? "" : " and the columns to take over")}.");
                // Merge takes every column of the second source; TableMerge takes only the listed
                // ones, each of which must exist there.
                var taken = step.StepType == StepType.Merge ? second.Columns : merge.Columns.Select(c => Find(second.Columns, c, "the second source")).ToList();
                var on = merge.JoinColumns.Select(j => $"t.{Q(Find(input.Columns, j.LeftColumn).Name)} = s.{Q(Find(second.Columns, j.RightColumn, "the second source").Name)}");
                // Inner and any unlisted value give INNER.
                var join = merge.JoinType switch { JoinType.Left => "LEFT", JoinType.Right => "RIGHT", JoinType.Full => "FULL", _ => "INNER" };
                // New columns are prefix + name, displayed as prefix + displayed name; Result
                // refuses a name that clashes with an input column.
                return Result(all.Concat(taken.Select(c => $"s.{Q(c.Name)} AS {Q(merge.ColumnPrefix + c.Name)}")), $"{from} {join} JOIN ({second.Sql}) AS s ON {string.Join(" AND ", on)}",
                    input.Columns.Concat(taken.Select(c => Column(merge.ColumnPrefix + c.Name, c.Type, merge.ColumnPrefix + c.DisplayedName))));
            case StepType.Union:
                var other = await SourceAsync(Read<AddUnionStepCommand>(step), path);
                // Each input column is found by name in the second source and selected in the
                // input's order so UNION ALL lines them up; the second source's other columns are
                // dropped.
                var same = input.Columns.Select(c => Find(other.Columns, c.Name, "the second source"));
                return Result(all, $"{from} UNION ALL SELECT {string.Join(", ", Sel(same, "s"))} FROM ({other.Sql}) AS s", input.Columns);
            case StepType.FilterRows:
                return Result(all, $"{from} WHERE ({Statement(Read<AddFilterRowsStepCommand>(step).Expression, "The expression")})", input.Columns);
            case StepType.ComputedColumn:
                var computed = Read<AddComputedColumnStep>(step);
                // The column takes the type the command gives; it is not read from the values.
                return Result(all.Append($"({Statement(computed.Expression, "The expression")}) AS {Q(RequireName(computed.Name))}"), from, input.Columns.Append(Column(computed.Name.Trim(), computed.Type)));
            case StepType.ExtractColumns:
                var extract = Read<AddExtractColumnsStep>(step);
                if (string.IsNullOrEmpty(extract.ColumnPrefix) || extract.Columns.Count == 0)
                    throw Invalid("The ExtractColumns step needs a column prefix and the columns to take out.");
                // Every prefixed column goes, listed or not; e.g. prefix c_ with Id, c_Name,
                // c_City and [Name] keeps Id and adds Name.
                var kept = input.Columns.Where(c => !c.Name.StartsWith(extract.ColumnPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
                var extracted = extract.Columns.Select(c => (From: Find(input.Columns, extract.ColumnPrefix + c), To: c)).ToList();
                return Result(Sel(kept).Concat(extracted.Select(c => $"t.{Q(c.From.Name)} AS {Q(c.To)}")), from, kept.Concat(extracted.Select(c => Column(c.To, c.From.Type))));
            case StepType.StoreToDataContainer:
                var store = Read<AddStoreToDataContainerStepCommand>(step);
                var target = ContainerColumns(await ContainerAsync(store.TargetDataContainerId));
                if (store.ColumnMappings.Count == 0)
                    throw Invalid("The StoreToDataContainer step maps no columns.");
                // Only checks that each mapped column exists on both sides; the rows pass through
                // unchanged.
                store.ColumnMappings.ForEach(m => (_, _) = (Find(input.Columns, m.SourceColumn), Find(target, m.TargetColumn, "the target data container")));
                return input;
            case StepType.RawSql:
                var sql = Statement(Read<AddRawSqlStepCommand>(step).Sql, "The SQL");
                // The input is ignored; the statement stands on its own.
                return new Composed(sql, await RawColumnsAsync(sql));
            case StepType.Custom:
                // Runs as the step of the definition it names, its parameters (text, or JSON for a list) being that step's settings.
                var custom = Read<AddCustomStepCommand>(step);
                // The name must match exactly, case included; Source, SimpleReport and Custom are
                // not in StepDefinitions, so a Custom step cannot name another Custom step.
                var defined = StepDefinitions.Keys.Where(k => k.ToString() == custom.StepDefinitionName).Cast<StepType?>().FirstOrDefault()
                    ?? throw Invalid($"Step definition '{custom.StepDefinitionName}' does not exist.");
                try
                {
                    // A value that starts with '[' or '{' after trimming becomes JSON, and any
                    // other stays text; e.g. Columns = ["Name"] becomes a list for ExtractColumns.
                    var settings = new JObject(custom.Parameters.Select(p => new JProperty(p.Key, p.Value?.Trim() is ['[' or '{', ..] json ? JToken.Parse(json) : p.Value)));
                    // Runs through the same switch as a step with no id.
                    return await ApplyAsync(input, new() { StepType = defined, Settings = settings.ToString(Formatting.None) }, path);
                }
                catch (JsonException ex)
                {
                    // Raised by malformed JSON in a parameter or by settings that do not fit the
                    // named step's class.
                    throw Invalid($"The settings of step definition '{custom.StepDefinitionName}' are not valid: {ex.Message}");
                }
            default:
                // Reached by SimpleReport and any step type not listed above.
                throw Invalid("The SimpleReport step is obsolete and cannot run; remove it from the transformation.");
        }
    }

    /// <summary>A container's columns, or another transformation's result.</summary>
    private async Task<Composed> SourceAsync(StepDataSource source, HashSet<int> path)
    {
        // Any type other than Transformation is read as a data container.
        var isTransformation = source.DataSourceType == DataTransformationDataSourceType.Transformation;
        if ((isTransformation ? source.TransformationId : source.DataContainerId) == null)
            throw Invalid("No source is chosen.");
        if (isTransformation)
        {
            var other = await LoadAsync(source.TransformationId);
            // Composed in full with the caller's path, so cycles through it are caught.
            return await ComposeStepsAsync(other.Id, other.Steps.OrderBy(s => s.Order).ToList(), path);
        }
        var container = await ContainerAsync(source.DataContainerId);
        var columns = ContainerColumns(container);
        // Columns are selected by database name, in column order.
        return new Composed($"SELECT {string.Join(", ", columns.Select(c => Q(c.Name)))} FROM {Q(container.DbTableName)}", columns);
    }

    /// <summary>
    /// Also checks a SimpleReport step's ReportId.
    /// </summary>
    private async Task<SourceDataDefinition> ContainerAsync(int? id) =>
        await _db.SourceDataDefinitions.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id) ?? throw Invalid($"Data container {id} does not exist.");

    /// <summary>
    /// Name is the database column name, and DisplayedName the label shown to users.
    /// </summary>
    private static List<DataTableColumnDefinition> ContainerColumns(SourceDataDefinition container) => container.Columns.OrderBy(c => c.Order).ThenBy(c => c.Id)
        .Select(c => new DataTableColumnDefinition { Id = c.Id, Name = c.DbColumnName, DisplayedName = c.DisplayedName, Type = c.Type }).ToList();

    /// <summary>The SELECT's columns, read from one row (all null when it has none); types where the values tell.</summary>
    private async Task<List<DataTableColumnDefinition>> RawColumnsAsync(string sql)
    {
        // The one-row table d LEFT JOINed to at most one row of the statement always gives exactly
        // one row. So [0] exists and every column name is known even when the statement returns
        // nothing; the values are then null.
        var row = (await PrepareAsync($"SELECT r.* FROM (SELECT 1) AS d LEFT JOIN (SELECT * FROM ({sql}) LIMIT 1) AS r ON 1 = 1"))[0];
        // A long value gives Int, a double gives Float, and anything else, null included, gives
        // String.
        return row.Select(p => Column(p.Key, p.Value switch { long => DataContainerDataType.Int, double => DataContainerDataType.Float, _ => DataContainerDataType.String })).ToList();
    }

    /// <summary>Runs the SQL; SQLite's error becomes a TransformationValidationException.</summary>
    private async Task<List<IDictionary<string, object>>> PrepareAsync(string sql)
    {
        try
        {
            return await _sourceDataService.QueryAsync(sql);
        }
        catch (SqliteException ex)
        {
            // Other exception types pass through unchanged.
            throw Invalid(ex.Message);
        }
    }

    /// <summary>
    /// A null limit becomes -1, which SQLite reads as no limit; SqliteException is not converted
    /// here.
    /// </summary>
    private Task<List<IDictionary<string, object>>> RowsAsync(string sql, int? limit = null) =>
        _sourceDataService.QueryAsync($"SELECT * FROM ({sql}) LIMIT @limit", new Dictionary<string, object> { ["limit"] = limit ?? -1 });

    /// <summary>The user's SQL as one statement (a trailing ';' dropped), ending in a line break that ends a trailing comment.</summary>
    private static string Statement(string sql, string what)
    {
        // Trims, then drops every trailing ';', e.g. "Amount > 0 ;;" becomes "Amount > 0".
        var text = sql?.Trim().TrimEnd(';').Trim();
        // Any ';' left, even inside a quoted string, is refused. The added line break keeps a
        // trailing -- comment from swallowing the ')' that callers append.
        return string.IsNullOrEmpty(text) ? throw Invalid($"{what} is empty.") : text.Contains(';') ? throw Invalid($"{what} must be one statement, without ';'.") : text + "\n";
    }

    private static Composed Result(IEnumerable<string> select, string rest, IEnumerable<DataTableColumnDefinition> columns)
    {
        var list = columns.ToList();
        // Names are compared ignoring case.
        var twice = list.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        // A step must leave at least one column, with no two names the same.
        if (list.Count == 0 || twice != null)
            throw Invalid(twice == null ? "The step leaves no columns." : $"Column '{twice.Key}' would appear twice; rename it or give a column prefix.");
        // rest must begin with a space, as the FROM clauses built in ApplyAsync do.
        return new($"SELECT {string.Join(", ", select)}{rest}", list);
    }

    private static DataTableColumnDefinition Find(List<DataTableColumnDefinition> columns, string name, string where = "the step's input") =>
        columns.FirstOrDefault(c => string.Equals(c.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw Invalid($"Column '{name}' does not exist in {where}.");

    /// <summary>
    /// The displayed name defaults to the name.
    /// </summary>
    private static DataTableColumnDefinition Column(string name, DataContainerDataType type, string displayedName = null) => new() { Name = name, DisplayedName = displayedName ?? name, Type = type };

    /// <summary>
    /// Each column keeps its own name under the alias; Union passes s for the second source.
    /// </summary>
    private static IEnumerable<string> Sel(IEnumerable<DataTableColumnDefinition> columns, string alias = "t") => columns.Select(c => $"{alias}.{Q(c.Name)} AS {Q(c.Name)}");

    private static string Q(string name) => SourceDataService.Quote(name);

    /// <summary>
    /// Null settings read as an empty object, so lists keep their initial empty values and ids stay
    /// null.
    /// </summary>
    private static T Read<T>(TransformationStep step) => JsonConvert.DeserializeObject<T>(step.Settings ?? "{}");
}
