/*
 * Exports every container definition with the specialties it refers to, and imports such an export
 * into this database. Import runs in one transaction with three saves. Specialties are saved first
 * so that their ids exist. Definitions are saved next with their specialty ids remapped. Last, the
 * SimpleReport ids inside CommonSettings are rewritten to the definitions' new ids. Only after the
 * commit is each imported definition's row table created, so table creation is outside the
 * transaction.
 */
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Export;
using ElnoVel.SourceData.Specialty;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace ElnoVel.SourceData.Definition;

public class DataContainerSettingsService : IDataContainerSettingsService
{
    private readonly SourceDataDbContext _db;
    private readonly ISourceDataService _sourceDataService;

    public DataContainerSettingsService(SourceDataDbContext db, ISourceDataService sourceDataService)
    {
        _db = db;
        _sourceDataService = sourceDataService;
    }

    public async Task<List<SourceDataDefinition>> ExportEveryStructureAsync()
    {
        var definitions = await _db.SourceDataDefinitions.AsNoTracking().OrderBy(d => d.Id).ToListAsync();
        // Ordering columns by Order and then Id gives columns with equal Order a stable sequence.
        definitions.ForEach(d => d.Columns = d.Columns.OrderBy(c => c.Order).ThenBy(c => c.Id).ToList());
        return definitions;
    }

    /// <summary>Every definition with the specialties that it or its columns belong to.</summary>
    public async Task<(DataContainerDefinitionsExportDto exportData, string exportSummary)> ExportDataContainerDefinitionsAndRelationsAsync()
    {
        var definitions = await ExportEveryStructureAsync();
        // The list may repeat ids and hold nulls. It only serves as a membership test for the
        // query below.
        var specialtyIds = definitions.Select(d => d.SpecialtyId).Concat(definitions.SelectMany(d => d.Columns).Select(c => c.SpecialtyId)).ToList();
        var specialties = await _db.Specialties.AsNoTracking().Where(s => specialtyIds.Contains(s.Id)).OrderBy(s => s.Order).ToListAsync();
        // For example, two definitions with 3 and 4 columns give "Columns: 7".
        var summary = $"Data container definitions: {definitions.Count}\nColumns: {definitions.Sum(d => d.Columns.Count)}\nSpecialties: {specialties.Count}\n";
        return (new DataContainerDefinitionsExportDto { Definitions = definitions, Specialties = specialties }, summary);
    }

    /// <summary>Specialties are matched by name and definitions by DbTableName, columns by DbColumnName; the
    /// specialty and container ids the file names are mapped to this database's ids (ids not in the file stay).</summary>
    public async Task ImportDataContainerDefinitionsAndRelationsAsync(DataContainerDefinitionsExportDto data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Maps each specialty id used in the file to the id of the matching specialty in this
        // database.
        var specialtyIds = new Dictionary<int, int>();
        var specialties = new Dictionary<SpecialtyListItemDto, SpecialtyListItemDto>();
        var definitions = new Dictionary<SourceDataDefinition, SourceDataDefinition>();
        await using (var transaction = await _db.Database.BeginTransactionAsync())
        {
            // An existing specialty with the same name is reused as it is, keeping its own Order.
            // Otherwise a new one is added with only the name and order.
            foreach (var specialty in data.Specialties)
                specialties[specialty] = await _db.Specialties.FirstOrDefaultAsync(s => s.Name == specialty.Name)
                    ?? _db.Specialties.Add(new SpecialtyListItemDto { Name = specialty.Name, Order = specialty.Order }).Entity;
            // Saving now gives the newly added specialties their ids before they are mapped below.
            await _db.SaveChangesAsync();
            foreach (var (file, stored) in specialties)
                specialtyIds[file.Id] = stored.Id;

            // Definitions are imported in file order. ImportDefinitionAsync throws on a blank
            // DbTableName, and that rolls back everything done in this transaction.
            foreach (var definition in data.Definitions)
                definitions[definition] = await ImportDefinitionAsync(definition, specialtyIds);
            await _db.SaveChangesAsync();

            // DistinctBy keeps the first definition when two file definitions share an Id, because
            // ToDictionary would throw on the duplicate.
            var definitionIds = definitions.DistinctBy(d => d.Key.Id).ToDictionary(d => d.Key.Id, d => d.Value.Id);
            // CommonSettings arrive as copied from the file, so their report ids still name the
            // exporting database's definitions.
            foreach (var stored in definitions.Values.Where(d => d.CommonSettings != null))
            {
                var settings = JsonConvert.DeserializeObject<DataContainerCommonSettingsDto>(stored.CommonSettings);
                if (settings?.SimpleReport is { } report)
                {
                    // Map returns a value whenever it is given one, so Value cannot fail here.
                    // Given a file definition 7 stored as 12, id 7 becomes 12, while an id absent
                    // from the file stays as it was.
                    report.SourceDataContainerDefinitionId = Map(definitionIds, report.SourceDataContainerDefinitionId).Value;
                    report.ResultDataContainerDefinitionId = Map(definitionIds, report.ResultDataContainerDefinitionId).Value;
                    // The JSON is reserialized only when a SimpleReport section exists; other
                    // settings stay exactly as copied.
                    stored.CommonSettings = JsonConvert.SerializeObject(settings);
                }
            }
            await _db.SaveChangesAsync();
            // Disposing the transaction without reaching this commit rolls back all three saves.
            await transaction.CommitAsync();
        }
        // Runs after the commit, so a failure here leaves the imported definitions committed.
        foreach (var stored in definitions.Values)
            await _sourceDataService.CreateTableAsync(stored);
    }

    /// <summary>
    /// Finds the definition by DbTableName or adds a new one, then copies the file's settings onto
    /// it. Stored columns are synchronized by case-insensitive name. Returns the tracked entity,
    /// which the caller saves.
    /// </summary>
    private async Task<SourceDataDefinition> ImportDefinitionAsync(SourceDataDefinition file, Dictionary<int, int> specialtyIds)
    {
        if (string.IsNullOrWhiteSpace(file.DbTableName))
            throw new ArgumentException($"Definition '{file.Name}' has no DbTableName");
        var stored = await _db.SourceDataDefinitions.FirstOrDefaultAsync(d => d.DbTableName == file.DbTableName);
        if (stored == null)
            _db.SourceDataDefinitions.Add(stored = new SourceDataDefinition { DbTableName = file.DbTableName });
        stored.Name = file.Name;
        stored.DataContainerType = file.DataContainerType;
        // Specialty ids not present in the file keep their value, and null stays null.
        stored.SpecialtyId = Map(specialtyIds, file.SpecialtyId);
        stored.Operations = file.Operations;
        stored.CommonSettings = file.CommonSettings;
        stored.Claims = file.Claims;
        stored.SortingColumns = file.SortingColumns;
        // Stored columns with no same-named file column are removed first. With stored Price and
        // Qty and file price and Amount, Qty is removed, Price is updated and keeps its stored
        // spelling, and Amount is added.
        stored.Columns.RemoveAll(c => !file.Columns.Any(f => SameColumn(f, c)));
        foreach (var fileColumn in file.Columns)
        {
            var column = stored.Columns.Find(c => SameColumn(fileColumn, c));
            if (column == null)
                stored.Columns.Add(column = new SourceDataColumn { DbColumnName = fileColumn.DbColumnName });
            column.Order = fileColumn.Order;
            column.DisplayedName = fileColumn.DisplayedName;
            column.Type = fileColumn.Type;
            column.IsKey = fileColumn.IsKey;
            column.IsCompanyId = fileColumn.IsCompanyId;
            column.ClaimsAreInherited = fileColumn.ClaimsAreInherited;
            column.Claims = fileColumn.Claims;
            column.SpecialtyId = Map(specialtyIds, fileColumn.SpecialtyId);
        }
        return stored;
    }

    /// <summary>
    /// Compares column names ignoring case, the same rule ColumnOf uses in the cleansing runner.
    /// </summary>
    private static bool SameColumn(SourceDataColumn a, SourceDataColumn b) =>
        string.Equals(a.DbColumnName, b.DbColumnName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With a mapping of 3 to 8: 3 becomes 8, 5 stays 5, and null stays null.
    /// </summary>
    private static int? Map(Dictionary<int, int> ids, int? id) => id != null && ids.TryGetValue(id.Value, out var mapped) ? mapped : id;
}
