namespace ElnoVel.SourceData.Authorization;

/// <summary>Marks an endpoint whose access rules are still to be reviewed; it checks nothing.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
public class AuthorizationTodoAttribute : Attribute
{
    public AuthorizationTodoAttribute(string note)
    {
        Note = note;
    }

    public string Note { get; }
}
