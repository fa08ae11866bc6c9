/*
 * Exception the transformation service throws for invalid names, steps, sources and SQL.
 */
namespace ElnoVel.SourceData.Transformation.Exceptions;

public class TransformationValidationException : Exception
{
    public TransformationValidationException(string message) : base(message)
    {
    }
}
