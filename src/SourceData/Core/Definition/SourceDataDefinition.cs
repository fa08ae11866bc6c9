/*
 * Entity and settings classes describing a data container and its columns, claims and sorting,
 * plus the exception raised for an unknown container id.
 */
using ElnoVel.SourceData.Specialty;

namespace ElnoVel.SourceData.Definition;

/// <summary>A data container: its row table, type, owning specialty, operations, settings and columns.</summary>
public class SourceDataDefinition
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string DbTableName { get; set; }
    public DataContainerType DataContainerType { get; set; }
    /// <summary>
    /// When filtering by user specialties, the definition service drops definitions whose specialty
    /// is null but keeps columns whose specialty is null.
    /// </summary>
    public int? SpecialtyId { get; set; }
    public List<DataContainerOperation> Operations { get; set; } = new();
    /// <summary>JSON of <see cref="DataContainerCommonSettingsDto"/>.</summary>
    public string CommonSettings { get; set; }
    public List<DataContainerClaim> Claims { get; set; } = new();
    public List<SortingColumn> SortingColumns { get; set; } = new();
    public List<SourceDataColumn> Columns { get; set; } = new();
}

public class SourceDataColumn
{
    public int Id { get; set; }
    public int SourceDataDefinitionId { get; set; }
    /// <summary>
    /// Columns are sorted by Order, with ties broken by Id.
    /// </summary>
    public int Order { get; set; }
    /// <summary>
    /// Matched ignoring case by both the import and the cleansing runner.
    /// </summary>
    public string DbColumnName { get; set; }
    public string DisplayedName { get; set; }
    public DataContainerDataType Type { get; set; }
    public bool IsKey { get; set; }
    public bool IsCompanyId { get; set; }
    public bool ClaimsAreInherited { get; set; }
    public List<DataContainerClaim> Claims { get; set; } = new();
    public int? SpecialtyId { get; set; }
}

public class DataContainerClaim
{
    public string ClaimName { get; set; }
}

public class SortingColumn
{
    public string NewDisplayedName { get; set; }
    public SortingType SortingType { get; set; }
}

public class DataContainerCommonSettingsDto
{
    public SimpleReportSettingsDto SimpleReport { get; set; }
}

/// <summary>
/// Both ids are SourceDataDefinition ids. An import rewrites them to the importing database's ids.
/// </summary>
public class SimpleReportSettingsDto
{
    public int SourceDataContainerDefinitionId { get; set; }
    public int ResultDataContainerDefinitionId { get; set; }
}

/// <summary>
/// Thrown by the definition service when no definition has the requested id.
/// </summary>
public class SourceDataDefinitionDoesNotExistsException : Exception
{
    public SourceDataDefinitionDoesNotExistsException(int id) : base($"Data container {id} does not exist")
    {
    }
}
