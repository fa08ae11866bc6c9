/*
 * Runs queued transformation updates in the background, one at a time and oldest first.
 * ExecuteAsync keeps calling RunNextAsync until it reports an empty queue, then pauses for a
 * second and polls again. RunNextAsync claims an update, runs RunAsync inside a transaction and
 * records the outcome on the update and in log rows. RunAsync empties the target container and
 * then refills it. The refill comes either from the simple report whose result the container is,
 * or from every store step aimed at the container. While an update runs, Running holds its linked
 * cancellation source under the update's id.
 */
using System.Collections.Concurrent;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ElnoVel.SourceData.Transformation;

/// <summary>Runs the queued updates one by one, each in one transaction: deletes the target's rows (keeping them in
/// history) and inserts the rows of the transformations that store into it, or of the report it is the result of.</summary>
public class TransformationUpdateWorker : BackgroundService
{
    /// <summary>Cancellation of the updates now running, by update id.</summary>
    internal static readonly ConcurrentDictionary<Guid, CancellationTokenSource> Running = new();

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TransformationUpdateWorker> _logger;

    public TransformationUpdateWorker(IServiceScopeFactory scopeFactory, ILogger<TransformationUpdateWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // RunNextAsync returns true after every update it handles or skips, so this drains
                // the whole queue before the pause.
                while (await RunNextAsync(stoppingToken))
                {
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // The filter lets exceptions raised during shutdown leave ExecuteAsync. Any other
                // error is logged, and polling resumes after the pause, so one failed pass does
                // not end the worker.
                _logger.LogError(ex, "Transformation update worker failed");
            }
            // Task.WhenAny completes without throwing when the delay is cancelled, so shutdown
            // ends the loop through its condition rather than with a TaskCanceledException.
            await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(1), stoppingToken));
        }
    }

    /// <summary>Runs the oldest queued update; false when none is queued.</summary>
    private async Task<bool> RunNextAsync(CancellationToken stoppingToken)
    {
        // A new scope per update gives each run its own DbContext and services, which the
        // singleton hosted service cannot hold itself.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SourceDataDbContext>();
        var update = await db.TransformationUpdates.Where(u => u.Status == TransformationUpdateStatus.Queued).OrderBy(u => u.QueuedAt).FirstOrDefaultAsync();
        if (update == null)
            return false;
        // The source is linked to stoppingToken, so host shutdown also cancels the update. It is
        // registered in Running before the claim, so the update can be cancelled from the start.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        Running[update.Id] = cancellation;
        try
        {
            update.StartedAt = DateTime.UtcNow;
            // ExecuteUpdateAsync writes straight to the database and matches only while the row is
            // still Queued. If the status changed after the row was read, zero rows match and the
            // update is skipped. Returning true keeps the drain going.
            var started = await db.TransformationUpdates.Where(u => u.Id == update.Id && u.Status == TransformationUpdateStatus.Queued)
                .ExecuteUpdateAsync(s => s.SetProperty(u => u.Status, TransformationUpdateStatus.Running).SetProperty(u => u.StartedAt, update.StartedAt));
            if (started == 0)
                return true;
            // RunAsync adds one entry per store step before the step runs and replaces it on
            // success. A step that throws therefore leaves an unsucceeded entry naming its
            // transformation.
            var logs = new List<TransformationUpdateLog>();
            await using (var transaction = await db.Database.BeginTransactionAsync())
            {
                try
                {
                    await RunAsync(scope.ServiceProvider, update, logs, cancellation.Token);
                    // RunAsync checks the token only between store steps, and the report path
                    // never checks it. This check keeps a cancellation that arrives late from
                    // still committing.
                    cancellation.Token.ThrowIfCancellationRequested();
                    await transaction.CommitAsync();
                    update.Status = TransformationUpdateStatus.Succeeded;
                    // The count sums every entry, for example 120 and 30 rows from two store steps
                    // give "150 rows stored".
                    update.Message = $"{logs.Sum(l => l.RowCount)} rows stored";
                }
                catch (Exception ex)
                {
                    await transaction.RollbackAsync();
                    // TaskCanceledException derives from OperationCanceledException, so a
                    // cancelled awaited call also counts as Cancelled.
                    var cancelled = ex is OperationCanceledException;
                    update.Status = cancelled ? TransformationUpdateStatus.Cancelled : TransformationUpdateStatus.Failed;
                    update.Message = cancelled ? "Cancelled" : ex.Message;
                    // All entries are replaced by a single one carrying the message. Its
                    // TransformationId is that of the first unsucceeded step, or null when the
                    // error came before any store step or after all of them.
                    logs = [new TransformationUpdateLog { TransformationId = logs.FirstOrDefault(l => !l.Succeeded)?.TransformationId, Message = update.Message }];
                }
            }
            update.FinishedAt = DateTime.UtcNow;
            // Every entry gets the update's id, kind, target and finish time.
            foreach (var log in logs)
            {
                log.UpdateId = update.Id;
                log.Kind = update.Kind;
                log.TargetDataContainerId = update.TargetDataContainerId;
                log.CreatedAt = update.FinishedAt.Value;
            }
            db.TransformationUpdateLogs.AddRange(logs);
            // CancellationToken.None lets the outcome be saved even during shutdown. This save
            // also writes the tracked update's Status, Message, StartedAt and FinishedAt.
            await db.SaveChangesAsync(CancellationToken.None);
            return true;
        }
        finally
        {
            // The entry is removed on every exit, including the skip and any exception.
            Running.TryRemove(update.Id, out _);
        }
    }

    /// <summary>
    /// Every problem is thrown, so that RunNextAsync rolls the transaction back and records the
    /// failure.
    /// </summary>
    private static async Task RunAsync(IServiceProvider services, TransformationUpdate update, List<TransformationUpdateLog> logs, CancellationToken token)
    {
        var db = services.GetRequiredService<SourceDataDbContext>();
        var rows = services.GetRequiredService<ISourceDataService>();
        var definitions = services.GetRequiredService<ISourceDataDefinitionService>();
        var target = await definitions.GetSourceDataDefinitionAsync(update.TargetDataContainerId, SpecialtyFilterContext.NoFilter());
        // This check runs before DeleteRowsAsync, so a wrong container is refused before any row
        // is removed.
        if (update.Kind == TransformationUpdateKind.MasterData && target.DataContainerType != DataContainerType.MasterData)
            throw new InvalidOperationException($"Data container {target.Id} is not a master-data container");
        await rows.DeleteRowsAsync(target);
        if (update.Kind == TransformationUpdateKind.SimpleReport)
        {
            var report = await TransformationService.ReportOfResultAsync(db, target.Id)
                ?? throw new InvalidOperationException($"No simple report has data container {target.Id} as its result");
            // Only the Id of the looked-up report is used. The report's columns and table name
            // come from the definition service.
            report = await definitions.GetSourceDataDefinitionAsync(report.Id, SpecialtyFilterContext.NoFilter());
            // The list keeps the target columns whose name the report also has, ignoring case, in
            // the target's order and spelling. The same list serves both INSERT and SELECT. For
            // example, target A, B, C and report a, C, D give A and C.
            var columns = string.Join(", ", target.Columns.Where(c => report.Columns.Any(r => string.Equals(r.DbColumnName, c.DbColumnName, StringComparison.OrdinalIgnoreCase)))
                .Select(c => SourceDataService.Quote(c.DbColumnName)));
            var modificationType = SourceDataService.Quote(SourceDataService.ModificationTypeColumn);
            // Only rows with no modification type, or type New or Modified, are copied, in order
            // of the Id column. The dictionary keys supply @new and @modified.
            var count = await rows.ExecuteAsync($"INSERT INTO {SourceDataService.Quote(target.DbTableName)} ({columns}) SELECT {columns} FROM {SourceDataService.Quote(report.DbTableName)} "
                + $"WHERE {modificationType} IS NULL OR {modificationType} IN (@new, @modified) ORDER BY {SourceDataService.Quote(SourceDataService.IdColumn)}",
                new Dictionary<string, object> { ["new"] = (int)SimpleReportModificationTypes.New, ["modified"] = (int)SimpleReportModificationTypes.Modified });
            logs.Add(new TransformationUpdateLog { Succeeded = true, RowCount = count, Message = $"{count} rows stored from report {report.Id}" });
            return;
        }
        var transformations = services.GetRequiredService<ITransformationService>();
        // Each store step whose store targets this container becomes one INSERT, in the order
        // StoreStepsAsync returns them.
        foreach (var (step, store) in (await TransformationService.StoreStepsAsync(db)).Where(s => s.Store.TargetDataContainerId == target.Id))
        {
            token.ThrowIfCancellationRequested();
            logs.Add(new TransformationUpdateLog { TransformationId = step.TransformationId });
            // A target name is resolved case-insensitively to the container's own spelling, and an
            // unknown name throws. Source names are used as given.
            var mappings = store.ColumnMappings.Select(m => (Source: m.SourceColumn,
                Target: target.Columns.FirstOrDefault(c => string.Equals(c.DbColumnName, m.TargetColumn, StringComparison.OrdinalIgnoreCase))?.DbColumnName
                    ?? throw new InvalidOperationException($"Data container {target.Id} has no column '{m.TargetColumn}'"))).ToList();
            if (mappings.Count == 0)
                throw new InvalidOperationException($"The store step {step.Id} maps no columns");
            // The input is the highest-ordered earlier step of the same transformation, or null
            // when the store step is the first. For example, with orders 1, 2 and 5 and the store
            // step at 5, the input is the step at 2.
            var inputStepId = await db.TransformationSteps.Where(s => s.TransformationId == step.TransformationId && s.Order < step.Order)
                .OrderByDescending(s => s.Order).Select(s => (int?)s.Id).FirstOrDefaultAsync();
            var select = await transformations.ComposeSelectSqlAsync(step.TransformationId, inputStepId);
            // The composed SELECT is wrapped as derived table StoreSource. Its source columns are
            // picked in mapping order, so each lines up with its target column.
            var count = await rows.ExecuteAsync($"INSERT INTO {SourceDataService.Quote(target.DbTableName)} ({string.Join(", ", mappings.Select(m => SourceDataService.Quote(m.Target)))}) "
                + $"SELECT {string.Join(", ", mappings.Select(m => SourceDataService.Quote(m.Source)))} FROM ({select}) AS [StoreSource]");
            // On success the placeholder entry is replaced, so only a step that threw stays
            // unsucceeded.
            logs[^1] = new TransformationUpdateLog { TransformationId = step.TransformationId, Succeeded = true, RowCount = count, Message = $"{count} rows stored" };
        }
    }
}
