/*
 * Kinds of data download, with each member's number set explicitly.
 */
namespace ElnoVel.SourceData.Web.Enums
{
    public enum DownloadDataTypes
    {
        Normal = 0,
        History = 1,
        TreeList = 2
    }
}
