/*
 * Imports uploaded spreadsheet rows into a data container and removes the rows an import rejected.
 * The import loads the container with no specialty filter and checks that its type matches the
 * requested one. It maps each selected displayed name to a container column, then checks each
 * uploaded row against the column types. A row that fits is inserted, marked as a New modification
 * when the container is a report. A row that does not fit is kept as an invalid row with its
 * values and the conversion error.
 */
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Import;
using ElnoVel.SourceData.Specialty;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace ElnoVel.SourceData.Data;

public partial interface IInternalReportService
{
    /// <summary>Puts the selected columns of an upload's rows into the container (each matched to the container column
    /// of that displayed name): into a report as New modifications, into other types as rows. Rows whose values do not
    /// fit the column types are kept as invalid rows.</summary>
    Task<ImportExcelUploadToEditReportContainerResult> ImportExcelUploadToEditReportContainerService(int dataContainerTypeId, int dataContainerId,
        string importedHashId, List<string> selectedColumns, string displayedName);
    /// <summary>Removes an invalid row an import kept for the container.</summary>
    Task RemoveInvalidDataRowAsync(int reportId, int modificationRowId);
}

public partial class ReportService
{
    public async Task<ImportExcelUploadToEditReportContainerResult> ImportExcelUploadToEditReportContainerService(int dataContainerTypeId, int dataContainerId,
        string importedHashId, List<string> selectedColumns, string displayedName)
    {
        var definition = await _definitionService.GetSourceDataDefinitionAsync(dataContainerId, SpecialtyFilterContext.NoFilter());
        if ((int)definition.DataContainerType != dataContainerTypeId)
            throw new DataContainerDataValidationException($"Data container {dataContainerId} is not of type {(DataContainerType)dataContainerTypeId}");
        // An unknown column name throws before any uploaded row is read, so nothing is imported.
        var columns = selectedColumns.Select(name => definition.Columns.FirstOrDefault(c => c.DisplayedName == name)
            ?? throw new DataContainerDataValidationException($"Data container {dataContainerId} has no column '{name}'")).ToList();
        var result = new ImportExcelUploadToEditReportContainerResult();
        foreach (var uploaded in await _importService.GetImportedRowsAsync(importedHashId))
        {
            // The row is keyed by database column name but read by displayed name, so a cell
            // missing from the upload becomes null.
            var row = columns.ToDictionary(c => c.DbColumnName, c => uploaded.GetValueOrDefault(c.DisplayedName));
            try
            {
                // The converted values are thrown away. This loop only tests that each value
                // converts, and the insert below receives the values as uploaded.
                foreach (var column in columns)
                    SourceDataService.ToDb(row[column.DbColumnName], column.Type);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                // The rejected row's values are stored as JSON keyed by displayed name, together
                // with the message of the first conversion that failed.
                var values = columns.ToDictionary(c => c.DisplayedName, c => row[c.DbColumnName]);
                result.InvalidRows.Add(new InvalidDataRow { DataContainerId = dataContainerId, DisplayedName = displayedName, Values = JsonConvert.SerializeObject(values), Error = e.Message });
                continue;
            }
            if (definition.DataContainerType == DataContainerType.Report)
                row[SourceDataService.ModificationTypeColumn] = (int)SimpleReportModificationTypes.New;
            await _sourceDataService.InsertRowAsync(definition, row);
            result.ImportedCount++;
        }
        // Invalid rows are saved together in one call, after every valid row has been inserted.
        _db.InvalidDataRows.AddRange(result.InvalidRows);
        await _db.SaveChangesAsync();
        result.InvalidCount = result.InvalidRows.Count;
        return result;
    }

    public async Task RemoveInvalidDataRowAsync(int reportId, int modificationRowId)
    {
        // The row must belong to the given container as well as match the id. Otherwise the filter
        // turns the exception into a 400 response.
        var row = await _db.InvalidDataRows.FirstOrDefaultAsync(r => r.Id == modificationRowId && r.DataContainerId == reportId)
            ?? throw new ReportModifyDataRowException($"Data container {reportId} has no invalid row {modificationRowId}");
        _db.InvalidDataRows.Remove(row);
        await _db.SaveChangesAsync();
    }
}
