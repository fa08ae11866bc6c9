namespace ElnoVel.SourceData.Web.Models
{
    /// <summary>An upload kept for import: its id and the column names of its first row.</summary>
    public class UploadFileResult
    {
        public string ImportedHashId { get; set; }

        public List<string> Columns { get; set; }
    }
}
