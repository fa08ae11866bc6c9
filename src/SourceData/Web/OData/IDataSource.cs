/*
 * Contract for an OData data source. It supplies its EDM model and fills caller-provided objects:
 * an entity collection, a single entity by key, or a named property value.
 */
using Microsoft.AspNetCore.OData.Formatter.Value;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.Edm;

namespace ElnoVel.SourceData.Web.OData
{
    public interface IDataSource
    {
        Task<IEdmModel> GetEdmModel();

        Task<EdmEntityObjectCollection> Get(IEdmEntityTypeReference entityType,
            EdmEntityObjectCollection collection);
        Task<EdmEntityObject> Get(string key, EdmEntityObject entity);
        Task<object> GetProperty(string property, EdmEntityObject entity);
    }
}
