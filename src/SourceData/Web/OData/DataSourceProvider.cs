/*
 * Exposes every data container definition as an OData data source keyed by its id text. Each read
 * of DataSources queries the definition service again and builds fresh DataContainerDataSource
 * objects that share the injected services, so nothing is cached between reads.
 */
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Organigram;
using Microsoft.Extensions.Logging;
using ElnoVel.SourceData.Specialty;
using AppFrm.Core.User;

namespace ElnoVel.SourceData.Web.OData
{
    public class DataSourceProvider : IDataSourceProvider
    {
        private readonly ISourceDataDefinitionService _sdDefinitionService;
        private readonly ISourceDataService _sdService;
        private readonly IOrganigramClaimService _organigramClaimService;
        private readonly ICurrentUserProvider _currentUserProvider;
        /// <summary>
        /// Typed for DataContainerDataSource because it is handed on to each data source rather
        /// than used here.
        /// </summary>
        private readonly ILogger<DataContainerDataSource> _logger;

        public System.Collections.Generic.IDictionary<string, IDataSource> DataSources
        {
            get
            {
                System.Collections.Generic.IDictionary<string, IDataSource> dictionary = new System.Collections.Generic.Dictionary<string, IDataSource>();
                // Blocks on the async query; only definitions of type DataContainer are loaded,
                // with no specialty filtering.
                var dataSources = _sdDefinitionService.GetAllSourceDataDefinitionsNameOnlyAsync(DataContainerType.DataContainer, SpecialtyFilterContext.NoFilter()).Result;
                foreach (var ds in dataSources)
                {
                    // Keys are Id.ToString(); Dictionary.Add throws ArgumentException if two
                    // definitions produce the same text.
                    dictionary.Add(new System.Collections.Generic.KeyValuePair<string, IDataSource>(ds.Id.ToString(), new DataContainerDataSource(ds.Id, _sdService, _sdDefinitionService, _organigramClaimService, _currentUserProvider, _logger)));
                }
                return dictionary;
            }
        }

        public DataSourceProvider(ISourceDataDefinitionService sdDefinitionService,
            ISourceDataService sdService,
            IOrganigramClaimService organigramClaimService,
            ICurrentUserProvider currentUserProvider,
            ILogger<DataContainerDataSource> logger)
        {
            _sdDefinitionService = sdDefinitionService;
            _sdService = sdService;
            _organigramClaimService = organigramClaimService;
            _currentUserProvider = currentUserProvider;
            _logger = logger;
        }
    }
}
