/*
 * Reads and queues refills of target containers, records their logs, and lists which containers a
 * transformation's store step may write into. Each Add method checks or deduplicates its ids and
 * passes them to QueueAsync, which saves one Queued TransformationUpdate row per id. The status
 * and log readers query those rows and the log table newest first. For simple reports, a report id
 * is first mapped to its result container, so lookups by report or by result container find the
 * same rows. Cancelling uses the worker's map of running updates, shared through
 * TransformationUpdateWorker.Running.
 */
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.MasterData;
using ElnoVel.SourceData.Specialty;
using ElnoVel.SourceData.Transformation.DTOs;
using ElnoVel.SourceData.Transformation.Steps;
using ElnoVel.SourceData.Transformation.Steps.StoreToDataContainer;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace ElnoVel.SourceData.Transformation;

public partial interface ITransformationService
{
    Task<List<SourceDataDefinition>> GetAllEnabledDataContainerForStoreAsync(int transformationId, int stepId);
    Task<List<SourceDataDefinition>> GetTransformationTargetDataContainers(int transformationId);
    Task<List<Guid>> AddTransformationTargetTableUpdate(TransformationTargetTableUpdateCommand command);
    Task<TransformationUpdate> GetTransformationTargetTableUpdateStatus(int definitionId);
    Task CancelTransformationForDataContainerAsync(int targetDataContainerId);
    Task<List<TransformationUpdateLog>> GetDataTransformationLogsAsync(int dataContainerId);
    Task<List<TransformationUpdateLog>> GetDataTransformationLogsByTransformationIdAsync(int transformationId);
    Task<Guid> AddMasterDataContainerUpdate(MasterDataContainerUpdateCommand command);
    Task<TransformationUpdate> GetMasterDataContainerUpdateStatus(int masterDataContainerId);
    Task<List<TransformationUpdateLog>> GetMasterDataContainerUpdateLogsAsync(int masterDataContainerId);
    Task<List<Guid>> AddSimpleReportTransformationTargetTableUpdateAsync(SimpleReportTransformationTargetTableUpdateCommand command);
    Task<TransformationUpdate> GetSimpleReportTransformationTargetTableUpdateStatusAsync(int definitionId);
    Task<List<TransformationUpdateLog>> GetSimpleReportTransformationLogsAsync(int dataContainerId);
}

public partial class TransformationService
{
    /// <summary>Containers of type DataContainer or MasterData, except the transformation's source and the containers
    /// its other store steps write into.</summary>
    public async Task<List<SourceDataDefinition>> GetAllEnabledDataContainerForStoreAsync(int transformationId, int stepId)
    {
        // All steps of the transformation are loaded in one query, and both filters below run in
        // memory on that list.
        var steps = await _db.TransformationSteps.AsNoTracking().Where(s => s.TransformationId == transformationId).ToListAsync();
        // Store steps other than stepId are excluded, so the step being edited keeps its own
        // current target on offer. For example, a source on container 5, step 7 storing into 9,
        // and the edited step storing into 12 give taken = {9, 5}, and 12 stays selectable. A
        // source step with no container contributes 0.
        var taken = steps.Where(s => s.StepType == TransformationStepType.StoreToDataContainer && s.Id != stepId)
            .Select(s => JsonConvert.DeserializeObject<AddStoreToDataContainerStepCommand>(s.Settings).TargetDataContainerId)
            .Concat(steps.Where(s => s.StepType == TransformationStepType.Source)
                .Select(s => JsonConvert.DeserializeObject<ModifySourceTransformationStepCommand>(s.Settings).DataContainerId ?? 0))
            .ToHashSet();
        // No specialty filter applies. DataContainer entries come first, then MasterData, and the
        // Where below keeps that order.
        var containers = await _definitionService.GetAllSourceDataDefinitionsNameOnlyAsync(DataContainerType.DataContainer, SpecialtyFilterContext.NoFilter());
        containers.AddRange(await _definitionService.GetAllSourceDataDefinitionsNameOnlyAsync(DataContainerType.MasterData, SpecialtyFilterContext.NoFilter()));
        return containers.Where(c => !taken.Contains(c.Id)).ToList();
    }

    public async Task<List<SourceDataDefinition>> GetTransformationTargetDataContainers(int transformationId)
    {
        // Loads store steps of every transformation and filters here in memory. Repeated target
        // ids do no harm, because they are only used in Contains.
        var ids = (await StoreStepsAsync(_db)).Where(s => s.Step.TransformationId == transformationId).Select(s => s.Store.TargetDataContainerId).ToList();
        // Ids that have no matching definition simply drop out. The projection fills only the four
        // listed fields, sorted by Name.
        return await _db.SourceDataDefinitions.IgnoreAutoIncludes().AsNoTracking().Where(d => ids.Contains(d.Id)).OrderBy(d => d.Name)
            .Select(d => new SourceDataDefinition { Id = d.Id, Name = d.Name, DbTableName = d.DbTableName, DataContainerType = d.DataContainerType })
            .ToListAsync();
    }

    /// <summary>Queues one update per named container that some transformation stores into.</summary>
    public async Task<List<Guid>> AddTransformationTargetTableUpdate(TransformationTargetTableUpdateCommand command)
    {
        // Holds the targets of store steps across all transformations, not just one.
        var stored = (await StoreStepsAsync(_db)).Select(s => s.Store.TargetDataContainerId).ToHashSet();
        // Duplicates collapse, and ids that no store step targets are dropped without error, so
        // the result can be shorter than the input or empty. For example, [3, 3, 8] with stored =
        // {3} queues one update, for 3.
        return await QueueAsync(TransformationUpdateKind.Transformation, command.TargetDataContainerIds.Distinct().Where(stored.Contains));
    }

    /// <summary>
    /// Returns null when the container has never been queued for this kind.
    /// </summary>
    public Task<TransformationUpdate> GetTransformationTargetTableUpdateStatus(int definitionId) =>
        LatestAsync(TransformationUpdateKind.Transformation, definitionId);

    /// <summary>A running update of the container is asked to stop (its changes roll back at its next statement); queued ones
    /// become Cancelled. The running one goes first: the queue write waits for the worker's transaction.</summary>
    public async Task CancelTransformationForDataContainerAsync(int targetDataContainerId)
    {
        // The Running status is read from the database, but only ids that this process's worker
        // map holds can be signalled below.
        var running = await _db.TransformationUpdates.AsNoTracking()
            .Where(u => u.TargetDataContainerId == targetDataContainerId && u.Status == TransformationUpdateStatus.Running).Select(u => u.Id).ToListAsync();
        // A Running row with no entry in the map gets no signal, and its status is not changed
        // here.
        foreach (var id in running)
            if (TransformationUpdateWorker.Running.TryGetValue(id, out var cancellation))
                cancellation.Cancel();
        // Issued as one set-based UPDATE that bypasses the change tracker, so tracked entities in
        // _db don't see the new status. It matches every kind, but only rows still Queued.
        await _db.TransformationUpdates.Where(u => u.TargetDataContainerId == targetDataContainerId && u.Status == TransformationUpdateStatus.Queued)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.Status, TransformationUpdateStatus.Cancelled).SetProperty(u => u.FinishedAt, DateTime.UtcNow)
                .SetProperty(u => u.Message, "Cancelled"));
    }

    /// <summary>
    /// Log readers return the newest entries first, ordered by descending Id.
    /// </summary>
    public Task<List<TransformationUpdateLog>> GetDataTransformationLogsAsync(int dataContainerId) =>
        LogsAsync(l => l.Kind == TransformationUpdateKind.Transformation && l.TargetDataContainerId == dataContainerId);

    /// <summary>
    /// Has no Kind filter, so it matches log lines of every kind that carry this TransformationId.
    /// </summary>
    public Task<List<TransformationUpdateLog>> GetDataTransformationLogsByTransformationIdAsync(int transformationId) =>
        LogsAsync(l => l.TransformationId == transformationId);

    /// <summary>
    /// Exactly one id goes in, so index 0 is the only Guid returned.
    /// </summary>
    public async Task<Guid> AddMasterDataContainerUpdate(MasterDataContainerUpdateCommand command) =>
        (await QueueAsync(TransformationUpdateKind.MasterData, [command.MasterDataContainerId]))[0];

    public Task<TransformationUpdate> GetMasterDataContainerUpdateStatus(int masterDataContainerId) =>
        LatestAsync(TransformationUpdateKind.MasterData, masterDataContainerId);

    public Task<List<TransformationUpdateLog>> GetMasterDataContainerUpdateLogsAsync(int masterDataContainerId) =>
        LogsAsync(l => l.Kind == TransformationUpdateKind.MasterData && l.TargetDataContainerId == masterDataContainerId);

    /// <summary>
    /// Unlike the transformation variant, the ids are not checked against store steps.
    /// </summary>
    public Task<List<Guid>> AddSimpleReportTransformationTargetTableUpdateAsync(SimpleReportTransformationTargetTableUpdateCommand command) =>
        QueueAsync(TransformationUpdateKind.SimpleReport, command.Tables.Select(t => t.TargetDataContainerId).Distinct());

    /// <summary>Status of the latest rebuild of the result container (or of the result of the report with that id).</summary>
    public async Task<TransformationUpdate> GetSimpleReportTransformationTargetTableUpdateStatusAsync(int definitionId) =>
        await LatestAsync(TransformationUpdateKind.SimpleReport, await ResultContainerIdAsync(definitionId));

    public async Task<List<TransformationUpdateLog>> GetSimpleReportTransformationLogsAsync(int dataContainerId)
    {
        // A report id is turned into the id of its result container; any other id stays as it is.
        var resultId = await ResultContainerIdAsync(dataContainerId);
        return await LogsAsync(l => l.Kind == TransformationUpdateKind.SimpleReport && l.TargetDataContainerId == resultId);
    }

    /// <summary>Every store step with its settings, in transformation and step order.</summary>
    internal static async Task<List<(TransformationStep Step, AddStoreToDataContainerStepCommand Store)>> StoreStepsAsync(SourceDataDbContext db) =>
        (await db.TransformationSteps.AsNoTracking().Where(s => s.StepType == TransformationStepType.StoreToDataContainer)
            .Join(db.Transformations, s => s.TransformationId, t => t.Id, (s, t) => new { s, t.Order })
            .OrderBy(x => x.Order).ThenBy(x => x.s.TransformationId).ThenBy(x => x.s.Order).Select(x => x.s).ToListAsync())
        .Select(s => (s, JsonConvert.DeserializeObject<AddStoreToDataContainerStepCommand>(s.Settings))).ToList();

    /// <summary>The report whose SimpleReport settings name the container as result; null when none does.</summary>
    internal static async Task<SourceDataDefinition> ReportOfResultAsync(SourceDataDbContext db, int resultContainerId) =>
        (await db.SourceDataDefinitions.IgnoreAutoIncludes().AsNoTracking().Where(d => d.DataContainerType == DataContainerType.Report).ToListAsync())
        .FirstOrDefault(d => SimpleReportSettings(d)?.ResultDataContainerDefinitionId == resultContainerId);

    /// <summary>
    /// Yields null for a missing definition, empty CommonSettings, or settings without a
    /// SimpleReport section.
    /// </summary>
    private static SimpleReportSettingsDto SimpleReportSettings(SourceDataDefinition definition) => string.IsNullOrEmpty(definition?.CommonSettings)
        ? null : JsonConvert.DeserializeObject<DataContainerCommonSettingsDto>(definition.CommonSettings)?.SimpleReport;

    /// <summary>
    /// For example, report 40 whose settings name result 41 maps to 41, while 41 itself, or an
    /// unknown id, maps to itself.
    /// </summary>
    private async Task<int> ResultContainerIdAsync(int dataContainerId) =>
        SimpleReportSettings(await _db.SourceDataDefinitions.IgnoreAutoIncludes().AsNoTracking().FirstOrDefaultAsync(d => d.Id == dataContainerId))
            ?.ResultDataContainerDefinitionId ?? dataContainerId;

    /// <summary>
    /// Ids are generated here rather than by the database, so they are known before saving and come
    /// back in input order.
    /// </summary>
    private async Task<List<Guid>> QueueAsync(TransformationUpdateKind kind, IEnumerable<int> targetDataContainerIds)
    {
        var updates = targetDataContainerIds.Select(id => new TransformationUpdate
        {
            Id = Guid.NewGuid(), Kind = kind, TargetDataContainerId = id, Status = TransformationUpdateStatus.Queued, QueuedAt = DateTime.UtcNow
        }).ToList();
        // All rows are saved in one SaveChanges call; with no ids, nothing is written and an empty
        // list comes back.
        _db.TransformationUpdates.AddRange(updates);
        await _db.SaveChangesAsync();
        return updates.Select(u => u.Id).ToList();
    }

    /// <summary>
    /// Picks the row with the latest QueuedAt for the container and kind.
    /// </summary>
    private Task<TransformationUpdate> LatestAsync(TransformationUpdateKind kind, int targetDataContainerId) =>
        _db.TransformationUpdates.AsNoTracking().Where(u => u.Kind == kind && u.TargetDataContainerId == targetDataContainerId)
            .OrderByDescending(u => u.QueuedAt).FirstOrDefaultAsync();

    /// <summary>
    /// The predicate is an expression tree, so EF translates it into SQL rather than filtering rows
    /// in memory.
    /// </summary>
    private Task<List<TransformationUpdateLog>> LogsAsync(System.Linq.Expressions.Expression<Func<TransformationUpdateLog, bool>> predicate) =>
        _db.TransformationUpdateLogs.AsNoTracking().Where(predicate).OrderByDescending(l => l.Id).ToListAsync();
}
