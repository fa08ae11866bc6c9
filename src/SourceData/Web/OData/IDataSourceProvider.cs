/*
 * Exposes the available OData data sources, keyed by string.
 */
namespace ElnoVel.SourceData.Web.OData
{
    public interface IDataSourceProvider
    {
        IDictionary<string, IDataSource> DataSources { get; }
    }
}
