using ElnoVel.SourceData.Export;

namespace ElnoVel.SourceData.Definition;

public interface IDataContainerSettingsService
{
    /// <summary>Every container's structure: its definition with all columns.</summary>
    Task<List<SourceDataDefinition>> ExportEveryStructureAsync();
    Task<(DataContainerDefinitionsExportDto exportData, string exportSummary)> ExportDataContainerDefinitionsAndRelationsAsync();
    /// <summary>Creates or updates each definition (matched by DbTableName) with its specialty, and creates its row table.</summary>
    Task ImportDataContainerDefinitionsAndRelationsAsync(DataContainerDefinitionsExportDto data);
}
