namespace ElnoVel.SourceData.Import;

/// <summary>Data or a file that cannot go into a data container.</summary>
public class DataContainerDataValidationException : Exception
{
    public DataContainerDataValidationException(string message) : base(message)
    {
    }
}
