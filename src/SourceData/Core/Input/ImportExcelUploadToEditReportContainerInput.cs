namespace ElnoVel.SourceData.Input;

public class ImportExcelUploadToEditReportContainerInput
{
    /// <summary>The uploaded file's name as the user sees it; kept with the rows that fail the column types.</summary>
    public string DisplayedName { get; set; }
    public string ImportedHashId { get; set; }
    /// <summary>Column names of the uploaded file to import, each matching a container column's displayed name.</summary>
    public List<string> SelectedColumns { get; set; }
}
