/*
 * Manages simple reports. Each report is a pair of data containers created together: a Report
 * container whose rows users edit, with a ModificationType column holding New, Modified or
 * Deleted, and a SourceData "Results" container. At creation, both are filled by one SELECT over a
 * source container. Definitions and editing locks live in the EF context. Row data lives in
 * per-definition SQL tables, each with a _History table whose earliest entry per row id gives that
 * row's original values. Row edits need the caller to hold the report's editing entry, and each
 * edit refuses key values that another row, not deleted, already has.
 */
using AppFrm.Core.User;
using ElnoVel.SourceData.Abstractions.Contract;
using ElnoVel.SourceData.Data.Keys;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Import;
using ElnoVel.SourceData.Specialty;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using static ElnoVel.SourceData.Data.SourceDataService;
using static ElnoVel.SourceData.Definition.DataContainerOperation;
using Mod = ElnoVel.SourceData.Definition.SimpleReportModificationTypes;
using Status = ElnoVel.SourceData.Data.SimpleReportUpdateModificationStatus;

namespace ElnoVel.SourceData.Data;

/// <summary>Simple reports: definitions, data tabs and row edits (ReportService.cs parts); the Excel import into a
/// report (ReportService.Import.cs).</summary>
public partial interface IInternalReportService
{
    Task<int> AddSimpleReportAsync(AddSimpleReportCommand command);
    Task UpdateSimpleReportAsync(UpdateSimpleReportCommand command);
    Task<int> CopySimpleReportDefinitionAsync(CopySimpleReportCommand command);
    Task<bool> DeleteSimpleReportAsync(int reportId);
    Task<SourceDataDefinition> GetSimpleReportDefinitionAsync(int reportId, SpecialtyFilterContext specialtyFilterContext);
    Task<ExpressionValidationResult> ValidateSimpleReportComputedColumnExpressionAsync(SimpleReportValidateComputedColumnExpressionCommand command);
    /// <summary>Puts into each row of a Modifications page the values the edits keep for it.</summary>
    Task ApplyReportModificationsAsync(SourceDataResult data);
    Task AddDataRow(int reportId, IDictionary<string, object> row);
    Task UpdateDataRow(int reportId, IDictionary<string, object> row);
    Task RemoveDataRow(int reportId, int rowId);
    Task RestoreDeletedRow(int reportId, int rowId);
    Task<bool> RowKeyHashExist(int reportId, string row, int rowId);
    Task<SimpleReportEditing> UpdateModificationStatus(int reportId, SimpleReportUpdateModificationStatus status);
}

public partial class ReportService : IInternalReportService
{
    /// <summary>Holds a Modifications row's values from before its first change.</summary>
    public const string OriginalValuesKey = "OriginalValues";
    /// <summary>
    /// Holders of this permission get the unfiltered specialty context, skip the owner check and
    /// may force-end anyone's editing.
    /// </summary>
    private const string AdminPermission = "dataContainer.allDataContainers.admin";
    private static readonly SpecialtyFilterContext NoFilter = SpecialtyFilterContext.NoFilter();

    private readonly SourceDataDbContext _db;
    private readonly ISourceDataDefinitionService _definitionService;
    private readonly ISourceDataService _sourceDataService;
    private readonly ISpecialtyService _specialtyService;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ISourceDataImportService _importService;

    public ReportService(SourceDataDbContext db, ISourceDataDefinitionService definitionService, ISourceDataService sourceDataService,
        ISpecialtyService specialtyService, ICurrentUserProvider currentUserProvider, ISourceDataImportService importService)
    {
        _db = db;
        _definitionService = definitionService;
        _sourceDataService = sourceDataService;
        _specialtyService = specialtyService;
        _currentUserProvider = currentUserProvider;
        _importService = importService;
    }

    private string UserName => _currentUserProvider.User?.Identity?.Name;

    /// <summary>
    /// True only when the user has a "permission" claim with exactly this value; no user gives
    /// false.
    /// </summary>
    private bool HasPermission(string permission) => _currentUserProvider.User?.HasClaim("permission", permission) == true;

    /// <summary>
    /// Admins look up source containers in every specialty; other users look them up only in their
    /// own specialties.
    /// </summary>
    private SpecialtyFilterContext UserFilter => HasPermission(AdminPermission) ? NoFilter : SpecialtyFilterContext.AllUserSpecialties();

    /// <summary>The file name without the characters that file names may not hold.</summary>
    public static string GetAllowedDownloadFileName(string fileName) =>
        string.Concat((fileName ?? "").Where(c => c >= ' ' && !"\"<>|:*?\\/".Contains(c)));

    /// <summary>
    /// Builds one SELECT item per requested column over the source, checks the whole query with the
    /// database, and only then creates the report pair and copies the query's rows into both
    /// tables. For example, source column 5 shown as "Name" plus the expression "[Price]*2" gives
    /// the columns (clone of 5, Computed2) and the items ([Name]-quoted, ([Price]*2)).
    /// </summary>
    public async Task<int> AddSimpleReportAsync(AddSimpleReportCommand command)
    {
        var source = await _definitionService.GetSourceDataDefinitionAsync(command.SourceDataContainerDefinitionId, UserFilter);
        var columns = new List<SourceDataColumn>();
        var selects = new List<string>();
        foreach (var item in command.Columns ?? new())
        {
            // Any non-null Expression makes a computed column. An empty Expression therefore fails
            // the expression check rather than the column lookup.
            var sourceColumn = item.Expression != null ? null : source.Columns.FirstOrDefault(c => c.Id == item.SourceDataColumnId)
                ?? throw new ReportValidationException($"Column {item.SourceDataColumnId} is not in data container {source.Id}");
            // A computed column's database name uses its 1-based position among all the columns,
            // so a computed third column is Computed3. A copied source column keeps its database
            // column name.
            var column = sourceColumn == null ? new SourceDataColumn { Type = item.Type, DbColumnName = $"Computed{columns.Count + 1}" } : Clone(sourceColumn);
            (column.DisplayedName, column.Order) = (item.DisplayedName, columns.Count);
            columns.Add(column);
            // A source column is selected by its displayed name because SourceSelect aliases each
            // database column to that name. The items stay in the same order as the columns, so
            // the INSERT below matches them by position.
            selects.Add(sourceColumn == null ? (IsExpression(item.Expression) ? $"({item.Expression})" : throw new ReportValidationException(ExpressionError)) : Quote(sourceColumn.DisplayedName));
        }
        var select = $"SELECT {string.Join(", ", selects)} FROM ({SourceSelect(source)})";
        // A non-null error text aborts the call before any definition or table exists.
        if (await _sourceDataService.GetSqlErrorAsync(select) is { } error)
            throw new ReportValidationException(error);
        // The report's specialty defaults to the source container's specialty.
        var (report, result) = await CreateReportAsync(command.ReportName, command.SpecialtyId ?? source.SpecialtyId, columns, command.SortingColumns, source.Id);
        // The INSERT sets no ModificationType, and both tables receive the same rows.
        foreach (var target in new[] { report, result })
            await _sourceDataService.ExecuteAsync($"INSERT INTO {Quote(target.DbTableName)} ({string.Join(", ", columns.Select(c => Quote(c.DbColumnName)))}) {select}");
        return report.Id;
    }

    /// <summary>
    /// Applies the new name, order and column list to the report and its Results definition.
    /// Columns are matched by id on the report and by database column name on the Results
    /// container. Columns not listed are removed from both definitions, and only definitions
    /// change: no SQL runs here.
    /// </summary>
    public async Task UpdateSimpleReportAsync(UpdateSimpleReportCommand command)
    {
        await EnsureOwnerAsync(command.ReportId);
        // Reading the settings also checks that the container is a report; the two entities are
        // then loaded from the context so that their changes are tracked.
        var resultId = Settings(await GetReportAsync(command.ReportId)).ResultDataContainerDefinitionId;
        var report = await _db.SourceDataDefinitions.FirstAsync(d => d.Id == command.ReportId);
        var result = await _db.SourceDataDefinitions.FirstAsync(d => d.Id == resultId);
        var kept = new List<SourceDataColumn>();
        foreach (var item in command.Columns ?? new())
        {
            // A null or unknown column id throws. A column listed twice fails the check below,
            // because its database name repeats.
            var column = report.Columns.FirstOrDefault(c => c.Id == item.Id) ?? throw new ReportValidationException($"Column {item.Id} is not in report {report.Id}");
            (column.DisplayedName, column.Order) = (item.DisplayedName, kept.Count);
            kept.Add(column);
        }
        // Validation runs before SaveChangesAsync, so a refused update saves nothing here.
        Validate(command.ReportName, kept, command.SortingColumns);
        (report.Name, result.Name, report.SortingColumns) = (command.ReportName, command.ReportName + " - Results", command.SortingColumns ?? new());
        report.Columns.RemoveAll(c => !kept.Contains(c));
        // The Results columns are separate clones with their own ids, so the database column name
        // is the only link to the report's columns.
        result.Columns.RemoveAll(c => !kept.Any(k => k.DbColumnName == c.DbColumnName));
        foreach (var column in result.Columns)
        {
            var reportColumn = kept.First(k => k.DbColumnName == column.DbColumnName);
            (column.DisplayedName, column.Order) = (reportColumn.DisplayedName, reportColumn.Order);
        }
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Creates a new report pair with the same columns, sorting and source, then copies each
    /// table's rows and history. Row ids are kept, so the history still refers to the right rows.
    /// The report's ModificationType is copied as well, so pending edits carry over.
    /// </summary>
    public async Task<int> CopySimpleReportDefinitionAsync(CopySimpleReportCommand command)
    {
        await EnsureOwnerAsync(command.ReportId);
        var report = await GetReportAsync(command.ReportId);
        var settings = Settings(report);
        var result = await _definitionService.GetSourceDataDefinitionAsync(settings.ResultDataContainerDefinitionId, NoFilter);
        var (newReport, newResult) = await CreateReportAsync(command.ReportName, report.SpecialtyId, report.Columns, report.SortingColumns, settings.SourceDataContainerDefinitionId);
        foreach (var (from, to) in new[] { (report, newReport), (result, newResult) })
        {
            // For columns A and B this yields ", [A], [B]", plus ", [ModificationType]" for the
            // report table only.
            var columns = string.Concat(from.Columns.Select(c => ", " + Quote(c.DbColumnName))) + (from == report ? ", " + Quote(ModificationTypeColumn) : "");
            await _sourceDataService.ExecuteAsync($"INSERT INTO {Quote(to.DbTableName)} ([Id]{columns}) SELECT [Id]{columns} FROM {Quote(from.DbTableName)}");
            // Here each column is followed by a comma, so the list runs straight into
            // [ChangeType], for example "[A], [B], [ChangeType]".
            columns = string.Concat(from.Columns.Select(c => Quote(c.DbColumnName) + ", "));
            // Copying in HistoryId order keeps each row's earliest entry earliest, so the original
            // values stay the same in the copy.
            await _sourceDataService.ExecuteAsync($"INSERT INTO {Quote(to.DbTableName + "_History")} ([Id], {columns}[ChangeType], [ChangedAt]) "
                + $"SELECT [Id], {columns}[ChangeType], [ChangedAt] FROM {Quote(from.DbTableName + "_History")} ORDER BY [HistoryId]");
        }
        return newReport.Id;
    }

    /// <summary>
    /// Drops the data and history tables of both containers as it goes. The two definitions and the
    /// report's editing entries are removed in one save at the end. The method returns true unless
    /// a step throws.
    /// </summary>
    public async Task<bool> DeleteSimpleReportAsync(int reportId)
    {
        var report = await GetReportAsync(reportId);
        foreach (var id in new[] { reportId, Settings(report).ResultDataContainerDefinitionId })
        {
            var definition = await _db.SourceDataDefinitions.FirstAsync(d => d.Id == id);
            _db.SourceDataDefinitions.Remove(definition);
            await _sourceDataService.ExecuteAsync($"DROP TABLE IF EXISTS {Quote(definition.DbTableName)}; DROP TABLE IF EXISTS {Quote(definition.DbTableName + "_History")}");
        }
        _db.SimpleReportEditings.RemoveRange(_db.SimpleReportEditings.Where(e => e.ReportId == reportId));
        await _db.SaveChangesAsync();
        return true;
    }

    public Task<SourceDataDefinition> GetSimpleReportDefinitionAsync(int reportId, SpecialtyFilterContext specialtyFilterContext) =>
        _definitionService.GetSourceDataDefinitionAsync(reportId, specialtyFilterContext);

    /// <summary>
    /// Rejects a blank expression, or one containing ';', without querying. Otherwise it asks the
    /// database to run the expression over the source's columns, which are named by their displayed
    /// names.
    /// </summary>
    public async Task<ExpressionValidationResult> ValidateSimpleReportComputedColumnExpressionAsync(SimpleReportValidateComputedColumnExpressionCommand command)
    {
        var source = await _definitionService.GetSourceDataDefinitionAsync(command.SourceDataContainerDefinitionId, UserFilter);
        var error = IsExpression(command.Expression) ? await _sourceDataService.GetSqlErrorAsync($"SELECT ({command.Expression}) FROM ({SourceSelect(source)})") : ExpressionError;
        return new ExpressionValidationResult { IsValid = error == null, ErrorMessage = error };
    }

    /// <summary>
    /// Only Modified and Deleted rows are looked up, since New rows have no earlier version. For
    /// example, with row 7 Modified and row 9 New, only id 7 is queried, and row 7 gains
    /// OriginalValues from its first history entry, converted per column type.
    /// </summary>
    public async Task ApplyReportModificationsAsync(SourceDataResult data)
    {
        var definition = data.SourceDataDefinition;
        var ids = data.Rows.Where(r => TypeOf(r) is Mod.Modified or Mod.Deleted).Select(r => Convert.ToInt64(r[IdColumn])).ToList();
        var originals = await GetOriginalValuesAsync(definition, ids);
        foreach (var row in data.Rows)
            if (originals.TryGetValue(Convert.ToInt64(row[IdColumn]), out var original))
                row[OriginalValuesKey] = definition.Columns.ToDictionary(c => c.DbColumnName, c => FromDb(original[c.DbColumnName], c.Type));
    }

    /// <summary>
    /// Requires the caller's editing entry. Only known report columns are kept and converted. The
    /// key check uses 0 as the excluded id because the new row has none yet. The row is then stored
    /// as New.
    /// </summary>
    public async Task AddDataRow(int reportId, IDictionary<string, object> row)
    {
        var report = await GetEditableReportAsync(reportId);
        var values = Values(report, row);
        await KeyExistsAsync(report, values, 0, true);
        values[ModificationTypeColumn] = (int)Mod.New;
        await _sourceDataService.InsertRowAsync(report, values);
    }

    public async Task UpdateDataRow(int reportId, IDictionary<string, object> row)
    {
        var report = await GetEditableReportAsync(reportId);
        var values = Values(report, row);
        // Values keeps only report columns, so the id is read from the raw row, with any letter
        // case.
        var id = row.FirstOrDefault(p => p.Key.Equals(IdColumn, StringComparison.OrdinalIgnoreCase)).Value;
        // A missing or non-numeric id gives a 400 response through the report exception filter.
        if (!long.TryParse(Convert.ToString(id), out var rowId))
            throw new ReportModifyDataRowException("The row has no Id");
        var current = await GetRowAsync(report, rowId);
        var type = TypeOf(current);
        // A Deleted row has to be restored before it can be edited again.
        if (type is Mod.Deleted or Mod.Invalid)
            throw new ReportModifyDataRowException($"A {type} row cannot be changed");
        // Columns the request leaves out take their stored values. The key check and the update
        // therefore see the whole row, and TryAdd keeps the supplied values.
        foreach (var (name, value) in current)
            values.TryAdd(name, value);
        await KeyExistsAsync(report, values, rowId, true);
        // A New row stays New and any other set type is kept. Only a row with no type becomes
        // Modified.
        values[ModificationTypeColumn] = (int)(type ?? Mod.Modified);
        await _sourceDataService.UpdateRowAsync(report, rowId, values);
    }

    /// <summary>
    /// A New row is deleted outright. Any other row is only marked Deleted, so it can be restored
    /// and its original values can still be shown.
    /// </summary>
    public async Task RemoveDataRow(int reportId, int rowId)
    {
        var report = await GetEditableReportAsync(reportId);
        var type = TypeOf(await GetRowAsync(report, rowId));
        if (type is Mod.Deleted or Mod.Invalid)
            throw new ReportModifyDataRowException($"A {type} row cannot be deleted");
        if (type == Mod.New)
            await _sourceDataService.DeleteRowsAsync(report, "[Id] = @id", new Dictionary<string, object> { ["id"] = rowId });
        else
            await _sourceDataService.UpdateRowAsync(report, rowId, new Dictionary<string, object> { [ModificationTypeColumn] = (int)Mod.Deleted });
    }

    /// <summary>Modified again when its values differ from the initial ones.</summary>
    public async Task RestoreDeletedRow(int reportId, int rowId)
    {
        // Restoring requires the caller's editing entry and a row currently marked Deleted.
        var report = await GetEditableReportAsync(reportId);
        var current = await GetRowAsync(report, rowId);
        if (TypeOf(current) != Mod.Deleted)
            throw new ReportModifyDataRowException($"Row {rowId} is not deleted");
        // The restore is refused if another live row has taken the row's key values in the
        // meantime.
        await KeyExistsAsync(report, current, rowId, true);
        var original = (await GetOriginalValuesAsync(report, [rowId])).GetValueOrDefault(rowId);
        // For example, an original Price of 10 against a current 12 makes the row Modified. If all
        // columns are equal, or the row has no history, ModificationType is cleared to null.
        var changed = original != null && report.Columns.Any(c => !Equals(original[c.DbColumnName], current[c.DbColumnName]));
        await _sourceDataService.UpdateRowAsync(report, rowId, new Dictionary<string, object> { [ModificationTypeColumn] = changed ? (int)Mod.Modified : null });
    }

    /// <summary>
    /// Answers without requiring an editing entry and never throws for a duplicate. A null row text
    /// is read as an empty row.
    /// </summary>
    public async Task<bool> RowKeyHashExist(int reportId, string row, int rowId)
    {
        var report = await GetReportAsync(reportId);
        return await KeyExistsAsync(report, Values(report, JsonConvert.DeserializeObject<Dictionary<string, object>>(row ?? "") ?? new()), rowId);
    }

    /// <summary>
    /// Start creates an entry for the user only when the report has none. Otherwise it returns the
    /// existing entry, so the caller learns who is editing. End or ForcedEnd removes the entry only
    /// when it is the user's own, or when a force is allowed. For example, user B ending A's
    /// session without permission gets A's entry back. The return value is null once the editing
    /// has ended.
    /// </summary>
    public async Task<SimpleReportEditing> UpdateModificationStatus(int reportId, SimpleReportUpdateModificationStatus status)
    {
        // Confirms that the container exists and is a report.
        await GetReportAsync(reportId);
        var editing = await _db.SimpleReportEditings.FirstOrDefaultAsync(e => e.ReportId == reportId);
        var forced = status == Status.ForcedEnd && (HasPermission(AdminPermission) || HasPermission("dataContainer.reports.modifyForcedClose"));
        if (status == Status.Start && editing == null)
            _db.SimpleReportEditings.Add(editing = new SimpleReportEditing { ReportId = reportId, UserName = UserName, StartedAt = DateTime.UtcNow });
        else if (status != Status.Start && editing != null && (editing.UserName == UserName || forced))
        {
            _db.SimpleReportEditings.Remove(editing);
            editing = null;
        }
        await _db.SaveChangesAsync();
        return editing;
    }

    /// <summary>
    /// The first save assigns the Results container's id, which the report's settings then store.
    /// The data tables are created only after both definitions are saved.
    /// </summary>
    private async Task<(SourceDataDefinition Report, SourceDataDefinition Result)> CreateReportAsync(string name, int? specialtyId,
        List<SourceDataColumn> columns, List<SortingColumn> sortingColumns, int sourceId)
    {
        Validate(name, columns, sortingColumns);
        // The table name is the container type plus a new GUID, so each report and result gets its
        // own table.
        var report = NewDefinition(name, DataContainerType.Report, specialtyId, columns);
        report.SortingColumns = sortingColumns ?? new();
        // The Results container is plain source data and offers only viewing and export.
        var result = NewDefinition(name + " - Results", DataContainerType.SourceData, specialtyId, columns);
        _db.SourceDataDefinitions.AddRange(report, result);
        await _db.SaveChangesAsync();
        var settings = new SimpleReportSettingsDto { SourceDataContainerDefinitionId = sourceId, ResultDataContainerDefinitionId = result.Id };
        report.CommonSettings = JsonConvert.SerializeObject(new DataContainerCommonSettingsDto { SimpleReport = settings });
        await _db.SaveChangesAsync();
        await _sourceDataService.CreateTableAsync(report);
        await _sourceDataService.CreateTableAsync(result);
        return (report, result);
    }

    /// <summary>
    /// Columns are cloned again here, so the two definitions of a pair never share column entities.
    /// </summary>
    private static SourceDataDefinition NewDefinition(string name, DataContainerType type, int? specialtyId, List<SourceDataColumn> columns) => new()
    {
        Name = name,
        DbTableName = type + "_" + Guid.NewGuid().ToString("N"),
        DataContainerType = type,
        SpecialtyId = specialtyId,
        Operations = type == DataContainerType.Report
            ? [ViewData, EditData, ImportData, ExportData] : [ViewData, ExportData],
        Columns = columns.Select(Clone).ToList()
    };

    private static SourceDataColumn Clone(SourceDataColumn column)
    {
        // A JSON round trip copies the column's serialized properties, and the two ids reset to 0
        // so that EF adds it as a new column of whichever definition receives it.
        var copy = JsonConvert.DeserializeObject<SourceDataColumn>(JsonConvert.SerializeObject(column));
        (copy.Id, copy.SourceDataDefinitionId) = (0, 0);
        return copy;
    }

    /// <summary>
    /// Requires a non-blank name, at least one column, non-blank displayed names that are distinct
    /// with case counted, and database names that are distinct ignoring case. Each sorting column
    /// must name a displayed name. For example, "Price" and "price" pass as displayed names, but
    /// database names Computed1 and computed1 fail.
    /// </summary>
    private static void Validate(string name, List<SourceDataColumn> columns, List<SortingColumn> sortingColumns)
    {
        if (string.IsNullOrWhiteSpace(name) || columns.Count == 0 || columns.Any(c => string.IsNullOrWhiteSpace(c.DisplayedName))
            || columns.DistinctBy(c => c.DisplayedName).Count() < columns.Count || columns.DistinctBy(c => c.DbColumnName.ToLower()).Count() < columns.Count)
            throw new ReportValidationException("A report needs a name and distinct columns and displayed names");
        if ((sortingColumns ?? new()).FirstOrDefault(s => !columns.Any(c => c.DisplayedName == s.NewDisplayedName)) is { } unknown)
            throw new ReportValidationException($"Sorting column {unknown.NewDisplayedName} is not a report column");
    }

    private const string ExpressionError = "A computed column needs one SQL expression";

    /// <summary>
    /// An expression is any non-blank text without ';'. Whether the rest is valid SQL is left to
    /// the database check.
    /// </summary>
    private static bool IsExpression(string expression) => !string.IsNullOrWhiteSpace(expression) && !expression.Contains(';');

    /// <summary>The source's columns named by their displayed names, as expressions see them.</summary>
    private static string SourceSelect(SourceDataDefinition source) =>
        $"SELECT {string.Join(", ", source.Columns.Select(c => $"{Quote(c.DbColumnName)} AS {Quote(c.DisplayedName)}"))} FROM {Quote(source.DbTableName)}";

    /// <summary>
    /// A null CommonSettings is read as "{}", which has no SimpleReport part and therefore throws.
    /// </summary>
    private static SimpleReportSettingsDto Settings(SourceDataDefinition report) =>
        JsonConvert.DeserializeObject<DataContainerCommonSettingsDto>(report.CommonSettings ?? "{}")?.SimpleReport
        ?? throw new ReportValidationException($"Data container {report.Id} is not a simple report");

    /// <summary>For a report named in the body rather than the route.</summary>
    private async Task EnsureOwnerAsync(int reportId)
    {
        // Admins skip the ownership check.
        if (!HasPermission(AdminPermission) && !await _specialtyService.IsUserReportOwnerAsync(reportId))
            throw new UnauthorizedAccessException($"Report {reportId} is not the user's");
    }

    private async Task<SourceDataDefinition> GetReportAsync(int reportId)
    {
        // The lookup is unfiltered: only the container type is checked here, not the caller's
        // specialties.
        var report = await _definitionService.GetSourceDataDefinitionAsync(reportId, NoFilter);
        return report.DataContainerType == DataContainerType.Report ? report : throw new ReportValidationException($"Data container {reportId} is not a report");
    }

    private async Task<SourceDataDefinition> GetEditableReportAsync(int reportId)
    {
        var userName = UserName;
        // Row edits need the caller's own editing entry, which is checked before the report is
        // loaded.
        if (!await _db.SimpleReportEditings.AnyAsync(e => e.ReportId == reportId && e.UserName == userName))
            throw new ReportModifyDataRowException("The user has not started editing the report");
        return await GetReportAsync(reportId);
    }

    /// <summary>
    /// A missing row gives a 400 response through the report exception filter rather than null.
    /// </summary>
    private async Task<IDictionary<string, object>> GetRowAsync(SourceDataDefinition report, long rowId) =>
        (await _sourceDataService.QueryAsync($"SELECT * FROM {Quote(report.DbTableName)} WHERE [Id] = @id", new Dictionary<string, object> { ["id"] = rowId }))
        .FirstOrDefault() ?? throw new ReportModifyDataRowException($"Row {rowId} does not exist");

    private static Mod? TypeOf(IDictionary<string, object> row) =>
        row.TryGetValue(ModificationTypeColumn, out var value) && value != null ? (Mod)Convert.ToInt32(value) : null;

    /// <summary>
    /// Keeps only keys that name a report column, ignoring case. Each value is stored under the
    /// column's own spelling and converted for its type. The dictionary ignores case, so merging in
    /// stored fields later cannot add a second spelling of the same column.
    /// </summary>
    private static Dictionary<string, object> Values(SourceDataDefinition report, IDictionary<string, object> row)
    {
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in row)
            if (report.Columns.FirstOrDefault(c => c.DbColumnName.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } column)
                values[column.DbColumnName] = ToDb(value, column.Type);
        return values;
    }

    /// <summary>Whether another row, not deleted, has the row's key values; with refuse, throws when one has.</summary>
    private async Task<bool> KeyExistsAsync(SourceDataDefinition report, IDictionary<string, object> row, long rowId, bool refuse = false)
    {
        // With no key columns no query runs, and the answer is always false.
        var keys = report.Columns.Where(c => c.IsKey).ToList();
        var hash = RowKeyHash.Of(keys, row);
        // Candidates are the other rows whose type is null, New or Modified, so Deleted rows never
        // block a key. All candidates are loaded and then compared in memory.
        List<IDictionary<string, object>> others = keys.Count == 0 ? [] : await _sourceDataService.QueryAsync($"SELECT * FROM {Quote(report.DbTableName)} WHERE [Id] <> @id AND "
            + $"([ModificationType] IS NULL OR [ModificationType] IN ({(int)Mod.New}, {(int)Mod.Modified}))", new Dictionary<string, object> { ["id"] = rowId });
        // For example, with key column Code, a row with Code "A1" clashes with any other live row
        // whose Code is also "A1".
        var exists = others.Any(o => RowKeyHash.Of(keys, o) == hash);
        return exists && refuse ? throw new ReportModifyDataRowException("Another row has the same key values") : exists;
    }

    /// <summary>Each row's first version kept in history, by row id.</summary>
    private async Task<Dictionary<long, IDictionary<string, object>>> GetOriginalValuesAsync(SourceDataDefinition definition, List<long> ids)
    {
        // The parameters are named by position: ids [7, 9] become @i0 = 7 and @i1 = 9.
        var parameters = ids.Select((id, i) => (Name: "i" + i, Id: id)).ToDictionary(p => p.Name, p => (object)p.Id);
        var history = Quote(definition.DbTableName + "_History");
        // The inner query takes the smallest HistoryId for each row id, and the outer query
        // returns those full history rows. An empty id list skips the query.
        List<IDictionary<string, object>> rows = ids.Count == 0 ? [] : await _sourceDataService.QueryAsync($"SELECT * FROM {history} WHERE [HistoryId] IN (SELECT MIN([HistoryId]) "
            + $"FROM {history} WHERE [Id] IN ({string.Join(", ", parameters.Keys.Select(k => "@" + k))}) GROUP BY [Id])", parameters);
        // A row with no history entry is simply absent from the result.
        return rows.ToDictionary(r => Convert.ToInt64(r[IdColumn]), r => r);
    }
}
