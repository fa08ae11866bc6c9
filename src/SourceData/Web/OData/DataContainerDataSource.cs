/*
 * Exposes one source data container through OData by building an EDM model from its column
 * definitions and filling entity objects from its rows for the signed-in user. GetEdmModel turns
 * each column into a property of a single entity type, and the collection Get loads the same
 * container's definition and rows. For each row and column, Get decides from the column's claim
 * names and the row's company value whether to copy the value or leave it null. It also decides
 * whether the row is added at all. Both methods use the id given to the constructor, so the model
 * and the data describe the same container.
 */
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Organigram;
using ElnoVel.SourceData.Specialty;
using ElnoVel.SourceData.Web.Extensions;
using AppFrm.Core.PropertyHelpers;
using AppFrm.Core.User;
using Microsoft.AspNetCore.OData.Formatter.Value;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Logging;

namespace ElnoVel.SourceData.Web.OData;

/// <summary>
/// Data source for the OData endpoint.
/// Provides the EDM model and entity data for the OData query pipeline.
/// </summary>
public class DataContainerDataSource : IDataSource
{
    /// <summary>
    /// Id of the single container that both GetEdmModel and Get read.
    /// </summary>
    private readonly int _sourceDataId;
    private readonly ISourceDataDefinitionService _sourceDataDefinitionService;
    private readonly ISourceDataService _sourceDataService;
    private readonly IOrganigramClaimService _organigramClaimService;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ILogger<DataContainerDataSource> _logger;

    public DataContainerDataSource(
        int sourceDataId,
        ISourceDataService sourceDataService,
        ISourceDataDefinitionService sourceDataDefinitionService,
        IOrganigramClaimService organigramClaimService,
        ICurrentUserProvider currentUserProvider,
        ILogger<DataContainerDataSource> logger
    )
    {
        _sourceDataId = sourceDataId;
        _sourceDataDefinitionService = sourceDataDefinitionService;
        _sourceDataService = sourceDataService;
        _organigramClaimService = organigramClaimService;
        _currentUserProvider = currentUserProvider;
        _logger = logger;
    }

    /// <summary>
    /// Gets the EDM model for the specified source data.
    /// </summary>
    public async Task<IEdmModel> GetEdmModel()
    {
        var model = new EdmModel();
        var entityContainer = new EdmEntityContainer("ns", "container");
        model.AddElement(entityContainer);

        // Columns come from the definition loaded across all the user's specialties, matching the
        // context Get uses for its rows.
        var sourceDataDefinition = await _sourceDataDefinitionService.GetSourceDataDefinitionAsync(_sourceDataId, SpecialtyFilterContext.AllUserSpecialties());

        // The entity type and its entity set both take DbTableName, under namespace "ns".
        var sourceDataEntityType = new EdmEntityType("ns", sourceDataDefinition.DbTableName);

        foreach (var sourceDataColumn in sourceDataDefinition.Columns)
        {
            // Each column's DbColumnName becomes the property name, which Get later sets through
            // TrySetPropertyValue.
            var sourceDataProperty = sourceDataEntityType.AddStructuralProperty(sourceDataColumn.DbColumnName, sourceDataColumn.Type.ToEdmPrimitiveTypeKind());
            // Several IsKey columns give a composite key; with none the type has no key.
            if (sourceDataColumn.IsKey)
            {
                sourceDataEntityType.AddKeys([sourceDataProperty]);
            }
        }

        model.AddElement(sourceDataEntityType);
        entityContainer.AddEntitySet(sourceDataDefinition.DbTableName, sourceDataEntityType);

        return model;
    }

    /// <summary>
    /// Gets entity objects for the specified entity type and collection.
    /// </summary>
    public async Task<EdmEntityObjectCollection> Get(IEdmEntityTypeReference entityType, EdmEntityObjectCollection collection)
    {
        // Without an authenticated user nothing is loaded and the collection comes back as it was
        // passed in.
        if (_currentUserProvider.User?.Identity?.IsAuthenticated == true)
        {
            var userName = _currentUserProvider.User.Identity.Name;
            // The claim list is only logged; access is decided by the permission call per column
            // below.
            var userClaims = await _organigramClaimService.GetClaimListByAdUserLogin(userName);

            _logger.LogDebug(
                $"User claims for {userName}: {string.Join(',', userClaims)}"
            );

            // This definition, not the EDM model, drives which properties are set on each row.
            var sourceDataAndRows = await _sourceDataService.GetSourceDataAsync(
                _sourceDataId,
                SpecialtyFilterContext.AllUserSpecialties()
            );

            // List.Find yields the first IsCompanyId column, or null when there is none.
            var companyColumn = sourceDataAndRows.SourceDataDefinition.Columns.Find(c => c.IsCompanyId);

            // Company filtering applies only when the data container has a company column; without one every row is served
            // Check all rows: determine the filtering column for each row, then decide whether to serve the row
            var dataContainerClaims = sourceDataAndRows.SourceDataDefinition.Claims;

            foreach (var row in sourceDataAndRows.Rows)
            {
                var pa = new PropertyAccessor(row);
                var edmEntityObject = new EdmEntityObject(entityType);
                var serveRow = false;

                foreach (var column in sourceDataAndRows.SourceDataDefinition.Columns)
                {
                    // An inheriting column uses the container's claim names, others use their own,
                    // so one row can mix visible and hidden columns.
                    var claimNames = column.ClaimsAreInherited
                        ? dataContainerClaims.Select(c => c.ClaimName).ToList()
                        : column.Claims.Select(c => c.ClaimName).ToList();

                    var hasAnyClaim = claimNames.Any();

                    if (hasAnyClaim)
                    {
                        // A null company value becomes the empty string, so the permission check is
                        // still asked rather than the row being skipped; with no company column it is not asked.
                        var rowCompanyId = companyColumn is null ? null : pa[companyColumn.DbColumnName].Value?.ToString() ?? "";

                        // The result of the authentication filtering
                        var hasAccess = rowCompanyId is null || await _organigramClaimService.HasUserPermissionToSzervezetiEgyseg(
                            rowCompanyId,
                            claimNames,
                            userName
                        );

                        // With a company column, the permission check runs once for every column
                        // with claims in every row. For example, with columns A (claims) and B
                        // (none), a granted A sets A's value and marks the row served, while B
                        // stays null.
                        if (hasAccess)
                        {
                            serveRow = true;

                            edmEntityObject.TrySetPropertyValue(column.DbColumnName, pa[column.DbColumnName].Value);
                        }
                        else
                        {
                            // A denied column is kept as an explicit null rather than being left
                            // out.
                            edmEntityObject.TrySetPropertyValue(column.DbColumnName, null);
                        }
                    }
                    else // Column has no claims
                    {
                        // Columns without claim names are always null, even in a served row.
                        edmEntityObject.TrySetPropertyValue(column.DbColumnName, null);
                    }
                }

                // With a company column, a row whose claim columns were all denied, or which has
                // no claim columns, is dropped. Without one, every row is added.
                if (serveRow || companyColumn is null)
                {
                    collection.Add(edmEntityObject);
                }
            }
        }

        // Rows are appended to the caller's collection instance, which is returned.
        return collection;
    }

    public Task<EdmEntityObject> Get(string key, EdmEntityObject entity)
    {
        throw new NotImplementedException("The DataContainerDataSource.Get by key method is not implemented");
    }

    public Task<object> GetProperty(string property, EdmEntityObject entity)
    {
        throw new NotImplementedException("The DataContainerDataSource.GetProperty method is not implemented");
    }
}
