namespace ElnoVel.SourceData.Import;

/// <summary>Keeps uploaded xlsx files and reads their rows.</summary>
public partial interface ISourceDataImportService
{
}
