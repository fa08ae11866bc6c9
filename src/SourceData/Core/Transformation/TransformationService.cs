using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ElnoVel.SourceData.Transformation;

/// <summary>Transformations: definitions, groups and steps (TransformationService.Definitions.cs) and runs, checks and
/// updates (TransformationService.Runs.cs).</summary>
public partial interface ITransformationService
{
    /// <summary>The SELECT that the transformation's steps compose, up to and including the given step (all steps
    /// when null), each step wrapping the one before.</summary>
    Task<string> ComposeSelectSqlAsync(int transformationId, int? stepId = null);
}

public partial class TransformationService : ITransformationService
{
    private readonly SourceDataDbContext _db;
    private readonly ISourceDataDefinitionService _definitionService;
    private readonly ISourceDataService _sourceDataService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TransformationService> _logger;

    public TransformationService(SourceDataDbContext db, ISourceDataDefinitionService definitionService, ISourceDataService sourceDataService,
        IServiceScopeFactory scopeFactory, ILogger<TransformationService> logger)
    {
        _db = db;
        _definitionService = definitionService;
        _sourceDataService = sourceDataService;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task<string> ComposeSelectSqlAsync(int transformationId, int? stepId = null) => (await ComposeAsync(transformationId, stepId)).Sql;
}
