namespace ElnoVel.SourceData.Import;

/// <summary>An imported row whose values do not fit the container's column types, kept until it is removed.</summary>
public class InvalidDataRow
{
    public int Id { get; set; }
    public int DataContainerId { get; set; }
    /// <summary>The name of the upload the row came from.</summary>
    public string DisplayedName { get; set; }
    /// <summary>JSON of the row's values as uploaded, keyed by column displayed name.</summary>
    public string Values { get; set; }
    public string Error { get; set; }
}

public class ImportExcelUploadToEditReportContainerResult
{
    public int ImportedCount { get; set; }
    public int InvalidCount { get; set; }
    public List<InvalidDataRow> InvalidRows { get; set; } = new();
    public long EndProcessingTimestamp { get; set; }
}
