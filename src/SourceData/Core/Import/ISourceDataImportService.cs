namespace ElnoVel.SourceData.Import;

/// <summary>Keeps uploaded xlsx files and reads their rows.</summary>
public partial interface ISourceDataImportService
{
    /// <summary>Keeps the file under its ImportedHashId (a hash of its content) and answers that id and the file's column
    /// names (its first row); throws DataContainerDataValidationException when the content is not a readable xlsx.</summary>
    Task<(string ImportedHashId, List<string> Columns)> SaveUploadAsync(Stream content);
    /// <summary>The rows under the first row of a kept file, keyed by column name; cell values as typed in the file.</summary>
    Task<List<Dictionary<string, object>>> GetImportedRowsAsync(string importedHashId);
}
