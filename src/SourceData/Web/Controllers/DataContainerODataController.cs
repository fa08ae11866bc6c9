/*
 * OData controller for data container data sources, restricted to the Negotiate authentication
 * scheme. Every action, and the private select/expand helper too, throws ODataDisabledException.
 * No request therefore reaches the injected IDataSourceProvider or logger.
 */
using ElnoVel.SourceData.Web.OData;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter.Value;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Microsoft.Extensions.Logging;

namespace ElnoVel.SourceData.Web.Controllers
{
    /// <summary>
    /// Only callers authenticated through the Negotiate scheme are admitted, and this happens
    /// before any action runs.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Negotiate")]
    public class DataContainerODataController : ODataController
    {
        /// <summary>
        /// These are kept for the data source lookup, but no current method body reads them.
        /// </summary>
        private IDataSourceProvider _provider;
        private ILogger<DataContainerODataController> _logger;
        public DataContainerODataController(IDataSourceProvider provider, ILogger<DataContainerODataController> logger)
        {
            _provider = provider;
            _logger = logger;
        }

        /// <summary>
        /// Because these methods are async, the exception is stored in the returned task and
        /// surfaces when the framework awaits it, not at the call itself.
        /// </summary>
        public async Task<EdmEntityObjectCollection> Get(string datasource)
        {
            throw new ODataDisabledException("OData is currently disabled");
        }

        public async Task<IEdmEntityObject> Get(string datasource, string key)
        {
            throw new ODataDisabledException("OData is currently disabled");
        }

        public async Task<IActionResult> GetName(string datasource, string key)
        {
            throw new ODataDisabledException("OData is currently disabled");
        }

        public async Task<IActionResult> GetNavigation(string datasource, string key, string navigation)
        {
            throw new ODataDisabledException("OData is currently disabled");
        }

        /// <summary>
        /// This helper throws the same exception, so any caller of it fails as well.
        /// </summary>
        private void SetSelectExpandClauseOnODataFeature(ODataPath odataPath, IEdmType edmEntityType)
        {
            throw new ODataDisabledException("OData is currently disabled");
        }
    }
}
