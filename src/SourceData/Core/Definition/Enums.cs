/*
 * Enumerations for container kinds, operations, column data types, report tabs, modification kinds
 * and sort direction, each with explicit numeric values.
 */
namespace ElnoVel.SourceData.Definition;

public enum DataContainerType
{
    DataContainer = 0,
    SourceData = 1,
    Report = 2,
    CorrectionTable = 3,
    MasterData = 4
}

public enum DataContainerOperation
{
    ViewData = 0,
    EditData = 1,
    ImportData = 2,
    ExportData = 3,
    DataCleansing = 4
}

public enum DataContainerDataType
{
    String = 0,
    Int = 1,
    Float = 2,
    Decimal = 3,
    Bool = 4,
    Date = 5,
    DateTime = 6,
    Object = 7,
    DbObject = 8
}

public enum SimpleReportTabType
{
    Default = 0,
    Initials = 1,
    Modifications = 2,
    Results = 3
}

/// <summary>
/// Starts at 1. In the export service a row with no modification holds null in the modification
/// column, and these numbers are written into its SQL predicates.
/// </summary>
public enum SimpleReportModificationTypes
{
    New = 1,
    Modified = 2,
    Deleted = 3,
    Invalid = 4
}

public enum SortingType
{
    Ascending = 0,
    Descending = 1
}
