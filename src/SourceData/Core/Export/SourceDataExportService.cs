/*
 * Builds xlsx downloads of container rows. Each method fetches its rows from the source data or
 * history service and a list of (key, header) column pairs. ToXlsx writes one "Data" sheet with
 * headers in row 1 and values below, and returns a rewound memory stream. The tree export first
 * reorders rows so that each row is followed by its descendants. The report exports narrow rows by
 * the modification column; the edit export also applies report modifications and replaces the
 * numbers with enum names.
 */
using ClosedXML.Excel;
using DevExtreme.AspNet.Data;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using System.Globalization;

namespace ElnoVel.SourceData.Export;

/// <summary>
/// Stream is a MemoryStream that the caller reads from its start and disposes.
/// </summary>
public class ExportSourceDataResult
{
    public Stream Stream { get; set; }
    public string FileName { get; set; }
}

/// <summary>Container rows as xlsx: a header row of displayed names, then one line per row.</summary>
public interface ISourceDataExportService
{
    Task<ExportSourceDataResult> ExportSourceDataAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext, DataSourceLoadOptionsBase loadOptions);
    /// <summary>The old row versions kept when rows were changed or deleted.</summary>
    Task<ExportSourceDataResult> ExportSourceDataHistoryAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext);
    /// <summary>The rows in parent-child order, each parent followed by its children.</summary>
    Task<ExportSourceDataResult> ExportTreeListSourceDataAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext, DataSourceLoadOptionsBase loadOptions);
    /// <summary>A report's Initials rows.</summary>
    Task<ExportSourceDataResult> ExportReportSourceDataAsync(int reportId, SpecialtyFilterContext specialtyFilterContext, DataSourceLoadOptionsBase loadOptions);
    /// <summary>A report's changed rows with the edits applied, narrowed by the predicate when one is given.</summary>
    Task<ExportSourceDataResult> ExportReportEditSourceDataAsync(int reportId, SpecialtyFilterContext specialtyFilterContext, DataSourceLoadOptionsBase loadOptions, string predicate);
}

public class SourceDataExportService : ISourceDataExportService
{
    /// <summary>
    /// The report rows' column holding a SimpleReportModificationTypes number, or null for an
    /// unchanged row.
    /// </summary>
    private const string Mod = SourceDataService.ModificationTypeColumn;
    private readonly ISourceDataService _sourceDataService;
    private readonly ISourceDataDefinitionService _definitionService;
    private readonly IInternalReportService _reportService;

    public SourceDataExportService(ISourceDataService sourceDataService, ISourceDataDefinitionService definitionService, IInternalReportService reportService)
    {
        _sourceDataService = sourceDataService;
        _definitionService = definitionService;
        _reportService = reportService;
    }

    public async Task<ExportSourceDataResult> ExportSourceDataAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext, DataSourceLoadOptionsBase loadOptions)
    {
        var data = await _sourceDataService.GetSourceDataAsync(sourceDataId, specialtyFilterContext, loadOptions);
        return ToXlsx(data.SourceDataDefinition.Name, Columns(data.SourceDataDefinition), data.Rows);
    }

    public async Task<ExportSourceDataResult> ExportSourceDataHistoryAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext)
    {
        var definition = await _definitionService.GetSourceDataDefinitionAsync(sourceDataId, specialtyFilterContext);
        var rows = await _sourceDataService.GetHistoryAsync(definition);
        // The Id column comes first, and ChangeType and ChangedAt are added last; those three use
        // their key as their header.
        var columns = Columns(definition).Prepend((SourceDataService.IdColumn, SourceDataService.IdColumn)).Append(("ChangeType", "ChangeType")).Append(("ChangedAt", "ChangedAt"));
        return ToXlsx(definition.Name + "_History", columns, rows);
    }

    public async Task<ExportSourceDataResult> ExportTreeListSourceDataAsync(int sourceDataId, SpecialtyFilterContext specialtyFilterContext, DataSourceLoadOptionsBase loadOptions)
    {
        var data = await _sourceDataService.GetSourceDataAsync(sourceDataId, specialtyFilterContext, loadOptions);
        var definition = data.SourceDataDefinition;
        // Parent rule: the column named ParentId, else the first whose name ends with "ParentId", holds the [Id] of the
        // row's parent; rows whose parent is not among the rows are roots; without such a column the order stays.
        var parent = definition.Columns.FirstOrDefault(c => c.DbColumnName.Equals("ParentId", StringComparison.OrdinalIgnoreCase))
            ?? definition.Columns.FirstOrDefault(c => c.DbColumnName.EndsWith("ParentId", StringComparison.OrdinalIgnoreCase));
        var rows = data.Rows;
        if (parent != null)
        {
            // Only ids of rows in this export count as parents.
            var ids = rows.Select(IdOf).ToHashSet();
            // A parent value that parses and is among the rows becomes the key; anything else
            // files the row under null as a root. Rows 1 (no parent), 2 (parent 1) and 3 (parent
            // 9) give roots 1 and 3, and 2 under 1.
            var children = rows.ToLookup(r => long.TryParse(Convert.ToString(r[parent.DbColumnName], CultureInfo.InvariantCulture), out var p) && ids.Contains(p) ? p : (long?)null);
            var ordered = new List<IDictionary<string, object>>();
            // Where(visited.Add) both marks a row and skips one already seen, so a row is written
            // at most once.
            var visited = new HashSet<IDictionary<string, object>>();
            // Depth-first: each row is emitted and then its subtree. The example above yields 1,
            // 2, 3.
            void Visit(long? parentId)
            {
                foreach (var row in children[parentId].Where(visited.Add))
                {
                    ordered.Add(row);
                    Visit(IdOf(row));
                }
            }
            Visit(null);
            // Rows caught in a parent cycle, such as 4 and 5 naming each other, are never reached
            // from a root. They are appended in their original order.
            ordered.AddRange(rows.Where(r => !visited.Contains(r)));
            rows = ordered;
        }
        // Id is prepended so that the parent values in the sheet can be matched to rows.
        return ToXlsx(definition.Name, Columns(definition).Prepend((SourceDataService.IdColumn, SourceDataService.IdColumn)), rows);
    }

    public async Task<ExportSourceDataResult> ExportReportSourceDataAsync(int reportId, SpecialtyFilterContext specialtyFilterContext, DataSourceLoadOptionsBase loadOptions)
    {
        // The Initials tab's rule, as the report controller builds it.
        var predicate = $"[{Mod}] IS NULL OR [{Mod}]={(int)SimpleReportModificationTypes.Modified} OR [{Mod}]={(int)SimpleReportModificationTypes.Deleted}";
        var data = await _sourceDataService.GetSourceDataAsync(reportId, specialtyFilterContext, loadOptions, predicate);
        return ToXlsx(data.SourceDataDefinition.Name, Columns(data.SourceDataDefinition), data.Rows);
    }

    public async Task<ExportSourceDataResult> ExportReportEditSourceDataAsync(int reportId, SpecialtyFilterContext specialtyFilterContext, DataSourceLoadOptionsBase loadOptions, string predicate)
    {
        // The parentheses keep an OR inside the caller's predicate from escaping the IS NOT NULL
        // test. For example, "A=1 OR B=2" is read as a whole.
        var changed = $"[{Mod}] IS NOT NULL" + (string.IsNullOrWhiteSpace(predicate) ? "" : $" AND ({predicate})");
        var data = await _sourceDataService.GetSourceDataAsync(reportId, specialtyFilterContext, loadOptions, changed, true);
        // Modifications are applied to data.Rows in place before the modification numbers are
        // renamed below.
        await _reportService.ApplyReportModificationsAsync(data);
        foreach (var row in data.Rows)
            row[Mod] = row[Mod] == null ? null : Enum.ToObject(typeof(SimpleReportModificationTypes), row[Mod]).ToString();
        return ToXlsx(data.SourceDataDefinition.Name, Columns(data.SourceDataDefinition).Append((Mod, Mod)), data.Rows);
    }

    private static long IdOf(IDictionary<string, object> row) => Convert.ToInt64(row[SourceDataService.IdColumn]);

    private static IEnumerable<(string Key, string Header)> Columns(SourceDataDefinition definition) =>
        definition.Columns.Select(c => (c.DbColumnName, c.DisplayedName));

    /// <summary>
    /// The columns are materialized once so that they are not enumerated again per row. A key
    /// missing from a row gives a blank cell. The workbook is disposed after saving, but the stream
    /// is returned open.
    /// </summary>
    private static ExportSourceDataResult ToXlsx(string name, IEnumerable<(string Key, string Header)> columns, List<IDictionary<string, object>> rows)
    {
        var list = columns.ToList();
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Data");
        for (var c = 0; c < list.Count; c++)
        {
            sheet.Cell(1, c + 1).Value = list[c].Header;
            for (var r = 0; r < rows.Count; r++)
                sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r].TryGetValue(list[c].Key, out var value) ? value : null, CultureInfo.InvariantCulture);
        }
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // Rewound so the caller reads the file from its first byte.
        stream.Position = 0;
        return new ExportSourceDataResult { Stream = stream, FileName = name + ".xlsx" };
    }
}
