namespace ElnoVel.Controllers;

/// <summary>Holds the purpose of the export download tokens that the report downloads check.</summary>
public static class SourceDataController
{
    public static string EXPORT_TOKEN_USED_BY_PARAM = "Export/Download";
}
