namespace ElnoVel.SourceData.Transformation.DTOs;

public enum DataTransformationDataSourceType
{
    DataContainer = 0,
    Transformation = 1
}

public enum TransformationStepType
{
    Source = 0,
    SelectColumns = 1,
    GroupBy = 2,
    Merge = 3,
    TableMerge = 4,
    Union = 5,
    FilterRows = 6,
    ComputedColumn = 7,
    SimpleReport = 8,
    ExtractColumns = 9,
    StoreToDataContainer = 10,
    Custom = 11,
    RawSql = 12
}

/// <summary>A run's outcome: the rows, or Succeeded false with the messages.</summary>
public class TransformationStepRunnerResult
{
    public TransformationDataTable DataTable { get; set; }
    public bool Succeeded { get; set; }
    public List<string> ErrorMessages { get; set; } = new();
}

public class TransformationDataTable
{
    public List<string> Columns { get; set; } = new();
    public List<IDictionary<string, object>> Rows { get; set; } = new();
}

public class SimpleReportTransformationTargetTableUpdateCommand
{
    public List<SimpleReportTransformationTargetTableUpdateCommandTable> Tables { get; set; } = new();
}

/// <summary>One result container to rebuild, from the report whose SimpleReport settings name it.</summary>
public class SimpleReportTransformationTargetTableUpdateCommandTable
{
    public int TargetDataContainerId { get; set; }
}
