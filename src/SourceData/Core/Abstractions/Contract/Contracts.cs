using ElnoVel.SourceData.Definition;

namespace ElnoVel.SourceData.Abstractions.Contract;

/// <summary>Whether an SQL expression is valid, with the database's error text when it is not.</summary>
public class ExpressionValidationResult
{
    public bool IsValid { get; set; }
    public string ErrorMessage { get; set; }
}

/// <summary>The columns of a table at some point: a container, a step's output.</summary>
public class DataTableDefinition
{
    public List<DataTableColumnDefinition> Columns { get; set; } = new();
}

public class DataTableColumnDefinition
{
    public int? Id { get; set; }
    public string Name { get; set; }
    public string DisplayedName { get; set; }
    public DataContainerDataType Type { get; set; }
}
