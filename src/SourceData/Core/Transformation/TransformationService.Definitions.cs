/*
 * Stores and edits transformations, their groups and their steps in the SourceData database. Every
 * step command goes through SaveStepAsync, which maps the command's class to a step type and
 * stores the command as JSON settings. Before saving, it composes the steps up to the new or
 * changed one and runs the resulting SELECT with LIMIT 0, so a step that cannot run is refused.
 * Edits load the transformation with its steps through LoadAsync and save once at the end. Order
 * values are 0-based positions: new items go last, reorders take the list index, and removals
 * renumber the remaining steps.
 */
using ElnoVel.SourceData.Transformation.Exceptions;
using ElnoVel.SourceData.Transformation.Steps;
using ElnoVel.SourceData.Transformation.Steps.ComputedColumn;
using ElnoVel.SourceData.Transformation.Steps.Custom;
using ElnoVel.SourceData.Transformation.Steps.ExtractColumns;
using ElnoVel.SourceData.Transformation.Steps.FilterRows;
using ElnoVel.SourceData.Transformation.Steps.GroupBy;
using ElnoVel.SourceData.Transformation.Steps.Merge;
using ElnoVel.SourceData.Transformation.Steps.RawSql;
using ElnoVel.SourceData.Transformation.Steps.SelectColumns;
using ElnoVel.SourceData.Transformation.Steps.SimpleReport;
using ElnoVel.SourceData.Transformation.Steps.StoreToDataContainer;
using ElnoVel.SourceData.Transformation.Steps.TableMerge;
using ElnoVel.SourceData.Transformation.Steps.Union;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StepType = ElnoVel.SourceData.Transformation.DTOs.TransformationStepType;

namespace ElnoVel.SourceData.Transformation;

public partial interface ITransformationService
{
    Task<List<DataTransformation>> GetAllTransformationAsync();
    Task<List<DataTransformation>> ListTransformationsAsync();
    Task<DataTransformation> GetTransformationAsync(int id);
    Task<bool> GetTransformationExistsAsync(string transformationName);
    Task<bool> GetTransformationExistsExceptThisAsync(string transformationName, int id);
    Task<int> AddTransformationAsync(AddTransformationCommand command);
    Task ModifyDataTransformationNameAsync(ModifyTransformationNameCommand command);
    Task RemoveTransformationAsync(int id);
    Task ModifyTransformationBackgroundColorAsync(ModifyTransformationBackgroundColorCommand command);
    Task ReorderTransformationsAsync(ReorderTransformationsCommand command);
    Task ReorderTransformationInGroupAsync(ReorderTransformationInGroupCommand command);
    Task<int> CloneTransformationAsync(CloneTransformationCommand command);
    Task<List<TransformationGroup>> GetAllDataTransformationGroupsAsync();
    Task<bool> DataTransformationGroupExistsAsync(string groupName, int groupId);
    Task<int> AddDataTransformationGroupAsync(AddTransformationGroupCommand command);
    Task ModifyDataTransformationGroupAsync(ModifyTransformationGroupCommand command);
    Task RemoveDataTransformationGroupAsync(int groupId);
    Task ReorderDataTransformationGroupsAsync(ReorderTransformationGroupsCommand command);
    Task SetTransformationGroupAsync(int id, int groupId);
    Task<List<TransformationStep>> GetTransformationStepsAsync(int id);
    Task<TransformationStep> GetTransformationStepAsync(int id, int stepId);
    Task RemoveDataTransformationStepAsync(int id, int stepId);
    /// <summary>The step types a user can add, each with the settings it needs.</summary>
    Task<Dictionary<StepType, List<string>>> GetTransformationStepDefinitions();
    Task ModifySourceStepAsync(int id, ModifySourceTransformationStepCommand command);
    Task<int> AddSelectColumnsStepAsync(int id, AddSelectColumnsStepCommand command);
    Task ModifySelectColumnsStep(int id, ModifySelectColumnsStepCommand command);
    Task<int> AddGroupByStepAsync(int id, AddGroupByStepCommand command);
    Task ModifyGroupByStepAsync(int id, ModifyGroupByStepCommand command);
    Task<int> AddMergeStepAsync(int id, AddMergeStepCommand command);
    Task ModifyMergeStepAsync(int id, ModifyMergeStepCommand command);
    Task<int> AddTableMergeStepAsync(int id, AddTableMergeStepCommand command);
    Task ModifyTableMergeStepAsync(int id, ModifyTableMergeStepCommand command);
    Task<int> AddUnionStepAsync(int id, AddUnionStepCommand command);
    Task ModifyUnionStepAsync(int id, ModifyUnionStepCommand command);
    Task<int> AddFilterRowsStepAsync(int id, AddFilterRowsStepCommand command);
    Task ModifyFilterRowsStepAsync(int id, ModifyFilterRowsStepCommand command);
    Task<int> AddComputedColumnStepAsync(int id, AddComputedColumnStep command);
    Task ModifyComputedColumnStepAsync(int id, ModifyComputedColumnStep command);
    [Obsolete("The SimpleReport step is stored but cannot run.")]
    Task<int> AddSimpleReportStepAsync(int id, AddSimpleReportStepCommand command);
    [Obsolete("The SimpleReport step is stored but cannot run.")]
    Task ModifySimpleReportStepAsync(int id, ModifySimpleReportStepCommand command);
    Task<int> AddExtractColumnStepAsync(int id, AddExtractColumnsStep command);
    Task ModifyExtractColumnStepAsync(int id, ModifyExtractColumnsStep command);
    Task<int> AddStoreToDataContainerStepAsync(int id, AddStoreToDataContainerStepCommand command);
    Task ModifyStoreToDataContainerStepAsync(int id, ModifyStoreToDataContainerStepCommand command);
    Task<int> AddCustomStepAsync(int id, AddCustomStepCommand command);
    Task ModifyCustomStepAsync(int id, ModifyCustomStepCommand command);
    Task<int> AddRawSqlStepAsync(int id, AddRawSqlStepCommand command);
    Task ModifyRawSqlStepAsync(int id, ModifyRawSqlStepCommand command);
}

public partial class TransformationService
{
    /// <summary>The step type of each command (a Modify command derives from its Add command).</summary>
    private static readonly Dictionary<Type, StepType> StepTypes = new()
    {
        [typeof(ModifySourceTransformationStepCommand)] = StepType.Source, [typeof(AddSelectColumnsStepCommand)] = StepType.SelectColumns,
        [typeof(AddGroupByStepCommand)] = StepType.GroupBy, [typeof(AddMergeStepCommand)] = StepType.Merge,
        [typeof(AddTableMergeStepCommand)] = StepType.TableMerge, [typeof(AddUnionStepCommand)] = StepType.Union,
        [typeof(AddFilterRowsStepCommand)] = StepType.FilterRows, [typeof(AddComputedColumnStep)] = StepType.ComputedColumn,
        [typeof(AddSimpleReportStepCommand)] = StepType.SimpleReport, [typeof(AddExtractColumnsStep)] = StepType.ExtractColumns,
        [typeof(AddStoreToDataContainerStepCommand)] = StepType.StoreToDataContainer, [typeof(AddCustomStepCommand)] = StepType.Custom,
        [typeof(AddRawSqlStepCommand)] = StepType.RawSql
    };

    /// <summary>The step types a user can add, each with the names of its settings; a Custom step names one of them.</summary>
    private static readonly Dictionary<StepType, List<string>> StepDefinitions = StepTypes
        .Where(p => p.Value is not (StepType.Source or StepType.SimpleReport or StepType.Custom))
        .ToDictionary(p => p.Value, p => p.Key.GetProperties().Select(x => x.Name).ToList());

    /// <summary>
    /// Each transformation's steps come sorted by Order, and equal transformation Orders fall back
    /// to Id; the entities are untracked, so changing them saves nothing.
    /// </summary>
    public Task<List<DataTransformation>> GetAllTransformationAsync() => WithSteps.OrderBy(t => t.Order).ThenBy(t => t.Id).ToListAsync();

    /// <summary>Without steps, by name.</summary>
    public Task<List<DataTransformation>> ListTransformationsAsync() => _db.Transformations.AsNoTracking().OrderBy(t => t.Name).ToListAsync();

    /// <summary>
    /// Null when the id does not exist.
    /// </summary>
    public Task<DataTransformation> GetTransformationAsync(int id) => WithSteps.FirstOrDefaultAsync(t => t.Id == id);

    /// <summary>
    /// The filtered include sorts Steps by Order.
    /// </summary>
    private IQueryable<DataTransformation> WithSteps => _db.Transformations.AsNoTracking().Include(t => t.Steps.OrderBy(s => s.Order));

    /// <summary>
    /// Passes 0 as the id to leave out, which is the check for a new name.
    /// </summary>
    public Task<bool> GetTransformationExistsAsync(string transformationName) => GetTransformationExistsExceptThisAsync(transformationName, 0);

    /// <summary>
    /// Compares the trimmed name ignoring case with stored names, which RequireName keeps trimmed;
    /// the transformation with id is left out so it can keep its own name.
    /// </summary>
    public Task<bool> GetTransformationExistsExceptThisAsync(string transformationName, int id) =>
        _db.Transformations.AnyAsync(t => t.Name.ToLower() == transformationName.Trim().ToLower() && t.Id != id);

    /// <summary>A new transformation with a Source step that names no source yet.</summary>
    public Task<int> AddTransformationAsync(AddTransformationCommand command) =>
        CreateAsync(new() { Name = RequireName(command.Name), Steps = { new() { StepType = StepType.Source, Settings = "{}" } } }, command.GroupId);

    /// <summary>
    /// Only blankness is checked here; whether the name is taken is answered by
    /// GetTransformationExistsExceptThisAsync.
    /// </summary>
    public async Task ModifyDataTransformationNameAsync(ModifyTransformationNameCommand command)
    {
        (await LoadAsync(command.TransformationId)).Name = RequireName(command.Name);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// The cascade in DataTransformationConfiguration removes the steps too; a transformation whose
    /// source names this one then fails with "does not exist" when composed.
    /// </summary>
    public async Task RemoveTransformationAsync(int id)
    {
        _db.Transformations.Remove(await LoadAsync(id));
        await _db.SaveChangesAsync();
    }

    public async Task ModifyTransformationBackgroundColorAsync(ModifyTransformationBackgroundColorCommand command)
    {
        (await LoadAsync(command.TransformationId)).BackgroundColor = command.BackgroundColor;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Each listed transformation gets its index as Order, e.g. [7, 3, 5] gives 7→0, 3→1, 5→2;
    /// unknown ids are ignored, unlisted ones keep their Order, and a repeated id takes its first
    /// index.
    /// </summary>
    public async Task ReorderTransformationsAsync(ReorderTransformationsCommand command)
    {
        foreach (var t in await _db.Transformations.Where(t => command.TransformationIds.Contains(t.Id)).ToListAsync())
            t.Order = command.TransformationIds.IndexOf(t.Id);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// As ReorderTransformationsAsync, but sets OrderInGroup and only for members of the group;
    /// listed ids from other groups are ignored.
    /// </summary>
    public async Task ReorderTransformationInGroupAsync(ReorderTransformationInGroupCommand command)
    {
        foreach (var t in await _db.Transformations.Where(t => t.GroupId == command.GroupId && command.TransformationIds.Contains(t.Id)).ToListAsync())
            t.OrderInGroup = command.TransformationIds.IndexOf(t.Id);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// The clone gets new step rows with the same order, type and settings, so sources naming other
    /// transformations still name them; it joins the same group, last there and last overall.
    /// </summary>
    public async Task<int> CloneTransformationAsync(CloneTransformationCommand command)
    {
        var original = await LoadAsync(command.TransformationId);
        return await CreateAsync(new()
        {
            Name = RequireName(command.Name),
            BackgroundColor = original.BackgroundColor,
            Steps = original.Steps.Select(s => new TransformationStep { Order = s.Order, StepType = s.StepType, Settings = s.Settings }).ToList()
        }, original.GroupId);
    }

    /// <summary>Stores the transformation last, and last in the group.</summary>
    private async Task<int> CreateAsync(DataTransformation transformation, int? groupId)
    {
        // The nullable projection makes MaxAsync give null on an empty table, so the first
        // transformation gets 0; with Orders up to 4 the next gets 5.
        transformation.Order = (await _db.Transformations.MaxAsync(t => (int?)t.Order) ?? -1) + 1;
        // Runs before Add while Id is still 0, so PlaceInGroupAsync's self-exclusion matches no
        // stored transformation.
        await PlaceInGroupAsync(transformation, groupId);
        _db.Transformations.Add(transformation);
        await _db.SaveChangesAsync();
        // SaveChangesAsync fills in the generated id.
        return transformation.Id;
    }

    public Task<List<TransformationGroup>> GetAllDataTransformationGroupsAsync() =>
        _db.TransformationGroups.AsNoTracking().OrderBy(g => g.Order).ThenBy(g => g.Id).ToListAsync();

    /// <summary>
    /// Same rule as GetTransformationExistsExceptThisAsync; pass 0 to check a new group name.
    /// </summary>
    public Task<bool> DataTransformationGroupExistsAsync(string groupName, int groupId) =>
        _db.TransformationGroups.AnyAsync(g => g.Name.ToLower() == groupName.Trim().ToLower() && g.Id != groupId);

    public async Task<int> AddDataTransformationGroupAsync(AddTransformationGroupCommand command)
    {
        // Same numbering as CreateAsync: 0 for the first group, otherwise the highest Order plus
        // one.
        var group = new TransformationGroup { Name = RequireName(command.Name), Order = (await _db.TransformationGroups.MaxAsync(g => (int?)g.Order) ?? -1) + 1 };
        _db.TransformationGroups.Add(group);
        await _db.SaveChangesAsync();
        return group.Id;
    }

    public async Task ModifyDataTransformationGroupAsync(ModifyTransformationGroupCommand command)
    {
        (await GroupAsync(command.GroupId)).Name = RequireName(command.Name);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// The group's transformations stay, moved to no group with OrderInGroup 0 in the same save
    /// that removes the group.
    /// </summary>
    public async Task RemoveDataTransformationGroupAsync(int groupId)
    {
        var group = await GroupAsync(groupId);
        foreach (var t in await _db.Transformations.Where(t => t.GroupId == groupId).ToListAsync())
            (t.GroupId, t.OrderInGroup) = (null, 0);
        _db.TransformationGroups.Remove(group);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Same index-as-Order rule as ReorderTransformationsAsync.
    /// </summary>
    public async Task ReorderDataTransformationGroupsAsync(ReorderTransformationGroupsCommand command)
    {
        foreach (var group in await _db.TransformationGroups.Where(g => command.GroupIds.Contains(g.Id)).ToListAsync())
            group.Order = command.GroupIds.IndexOf(group.Id);
        await _db.SaveChangesAsync();
    }

    /// <summary>Puts the transformation last in the group (0: in no group).</summary>
    public async Task SetTransformationGroupAsync(int id, int groupId)
    {
        // PlaceInGroupAsync leaves the transformation out of the maximum, so moving it to its own
        // group puts it last there.
        await PlaceInGroupAsync(await LoadAsync(id), groupId > 0 ? groupId : null);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// An unknown transformation gives an empty list.
    /// </summary>
    public Task<List<TransformationStep>> GetTransformationStepsAsync(int id) =>
        _db.TransformationSteps.AsNoTracking().Where(s => s.TransformationId == id).OrderBy(s => s.Order).ToListAsync();

    /// <summary>
    /// Null when the step is not in that transformation.
    /// </summary>
    public Task<TransformationStep> GetTransformationStepAsync(int id, int stepId) =>
        _db.TransformationSteps.AsNoTracking().FirstOrDefaultAsync(s => s.TransformationId == id && s.Id == stepId);

    public async Task RemoveDataTransformationStepAsync(int id, int stepId)
    {
        var transformation = await LoadAsync(id);
        var step = transformation.Steps.FirstOrDefault(s => s.Id == stepId) ?? throw Invalid($"Transformation {id} has no step {stepId}.");
        if (step.StepType == StepType.Source)
            throw Invalid("The Source step cannot be removed.");
        _db.TransformationSteps.Remove(step);
        // Renumbers from 0 without gaps, e.g. Orders 0, 1, 2, 3 with 2 removed become 0, 1, 2.
        // Later steps are not re-checked, so one that used the removed step's columns fails only
        // when the transformation runs.
        var order = 0;
        foreach (var rest in transformation.Steps.Where(s => s != step).OrderBy(s => s.Order))
            rest.Order = order++;
        await _db.SaveChangesAsync();
    }

    public Task<Dictionary<StepType, List<string>>> GetTransformationStepDefinitions() => Task.FromResult(StepDefinitions);

    /// <summary>
    /// The command has no StepId; SaveStepAsync picks the Source step itself.
    /// </summary>
    public Task ModifySourceStepAsync(int id, ModifySourceTransformationStepCommand command) => SaveStepAsync(id, command);

    public Task<int> AddSelectColumnsStepAsync(int id, AddSelectColumnsStepCommand command) => SaveStepAsync(id, command);
    public Task ModifySelectColumnsStep(int id, ModifySelectColumnsStepCommand command) => SaveStepAsync(id, command);
    public Task<int> AddGroupByStepAsync(int id, AddGroupByStepCommand command) => SaveStepAsync(id, command);
    public Task ModifyGroupByStepAsync(int id, ModifyGroupByStepCommand command) => SaveStepAsync(id, command);
    public Task<int> AddMergeStepAsync(int id, AddMergeStepCommand command) => SaveStepAsync(id, command);
    public Task ModifyMergeStepAsync(int id, ModifyMergeStepCommand command) => SaveStepAsync(id, command);
    public Task<int> AddTableMergeStepAsync(int id, AddTableMergeStepCommand command) => SaveStepAsync(id, command);
    public Task ModifyTableMergeStepAsync(int id, ModifyTableMergeStepCommand command) => SaveStepAsync(id, command);
    public Task<int> AddUnionStepAsync(int id, AddUnionStepCommand command) => SaveStepAsync(id, command);
    public Task ModifyUnionStepAsync(int id, ModifyUnionStepCommand command) => SaveStepAsync(id, command);
    public Task<int> AddFilterRowsStepAsync(int id, AddFilterRowsStepCommand command) => SaveStepAsync(id, command);
    public Task ModifyFilterRowsStepAsync(int id, ModifyFilterRowsStepCommand command) => SaveStepAsync(id, command);
    public Task<int> AddComputedColumnStepAsync(int id, AddComputedColumnStep command) => SaveStepAsync(id, command);
    public Task ModifyComputedColumnStepAsync(int id, ModifyComputedColumnStep command) => SaveStepAsync(id, command);
    public Task<int> AddSimpleReportStepAsync(int id, AddSimpleReportStepCommand command) => SaveStepAsync(id, command);
    public Task ModifySimpleReportStepAsync(int id, ModifySimpleReportStepCommand command) => SaveStepAsync(id, command);
    public Task<int> AddExtractColumnStepAsync(int id, AddExtractColumnsStep command) => SaveStepAsync(id, command);
    public Task ModifyExtractColumnStepAsync(int id, ModifyExtractColumnsStep command) => SaveStepAsync(id, command);
    public Task<int> AddStoreToDataContainerStepAsync(int id, AddStoreToDataContainerStepCommand command) => SaveStepAsync(id, command);
    public Task ModifyStoreToDataContainerStepAsync(int id, ModifyStoreToDataContainerStepCommand command) => SaveStepAsync(id, command);
    public Task<int> AddCustomStepAsync(int id, AddCustomStepCommand command) => SaveStepAsync(id, command);
    public Task ModifyCustomStepAsync(int id, ModifyCustomStepCommand command) => SaveStepAsync(id, command);
    public Task<int> AddRawSqlStepAsync(int id, AddRawSqlStepCommand command) => SaveStepAsync(id, command);
    public Task ModifyRawSqlStepAsync(int id, ModifyRawSqlStepCommand command) => SaveStepAsync(id, command);

    /// <summary>Adds the step last (Add command) or changes its settings (Modify command, Source), after composing the steps up to
    /// it and preparing their SELECT; a SimpleReport step cannot run and is checked for its report only.</summary>
    private async Task<int> SaveStepAsync(int id, object command)
    {
        var transformation = await LoadAsync(id);
        // Tries the command's own class, then its base class, so each Modify command resolves
        // through its Add command.
        var type = StepTypes.TryGetValue(command.GetType(), out var t) ? t : StepTypes[command.GetType().BaseType];
        // Serializes every public property, StepId included, which is why StepId is taken out
        // next.
        var settings = JObject.FromObject(command);
        // Add commands have no StepId, so this gives null and a new step is made; for Source the
        // step is found by type, and First throws if there is none.
        var stepId = type == StepType.Source ? transformation.Steps.First(s => s.StepType == type).Id : settings["StepId"]?.Value<int>();
        settings.Remove("StepId");
        // A new step goes after the highest Order; a Modify must name a step of this same type in
        // this transformation.
        var step = stepId == null
            ? new TransformationStep { StepType = type, Order = transformation.Steps.Max(s => s.Order) + 1 }
            : transformation.Steps.FirstOrDefault(s => s.Id == stepId && s.StepType == type) ?? throw Invalid($"Transformation {id} has no {type} step {stepId}.");
        // Set before the check so the composed SELECT uses the new settings; if the check throws,
        // SaveChangesAsync is not reached.
        step.Settings = settings.ToString(Formatting.None);
        // The SimpleReport step refuses to run, so only its ReportId is checked, against data
        // containers.
        if (type == StepType.SimpleReport)
            await ContainerAsync(((AddSimpleReportStepCommand)command).ReportId);
        else
            await PrepareAsync($"SELECT * FROM ({(await ComposeStepsAsync(id, transformation.Steps.Where(s => s != step && s.Order < step.Order).OrderBy(s => s.Order).Append(step).ToList(), new())).Sql}) LIMIT 0");
        if (stepId == null)
            transformation.Steps.Add(step);
        await _db.SaveChangesAsync();
        // The Modify methods expose this as a plain Task, dropping the id.
        return step.Id;
    }

    /// <summary>
    /// Tracked, with steps in no guaranteed order, so callers sort by Order; changes are written by
    /// the next SaveChangesAsync.
    /// </summary>
    private async Task<DataTransformation> LoadAsync(int? id) =>
        await _db.Transformations.Include(t => t.Steps).FirstOrDefaultAsync(t => t.Id == id) ?? throw Invalid($"Transformation {id} does not exist.");

    private async Task<TransformationGroup> GroupAsync(int groupId) =>
        await _db.TransformationGroups.FindAsync(groupId) ?? throw Invalid($"Transformation group {groupId} does not exist.");

    private async Task PlaceInGroupAsync(DataTransformation transformation, int? groupId)
    {
        // Refuses a group id that does not exist; null means no group.
        if (groupId != null)
            await GroupAsync(groupId.Value);
        transformation.GroupId = groupId;
        // Last in the group: the highest OrderInGroup among the other members plus one, 0 for an
        // empty group, and 0 with no group.
        transformation.OrderInGroup = groupId == null ? 0
            : (await _db.Transformations.Where(t => t.GroupId == groupId && t.Id != transformation.Id).MaxAsync(t => (int?)t.OrderInGroup) ?? -1) + 1;
    }

    /// <summary>
    /// Null or blank is refused; otherwise the trimmed text is used, e.g. "  Sales " becomes
    /// "Sales".
    /// </summary>
    private static string RequireName(string name) => string.IsNullOrWhiteSpace(name) ? throw Invalid("A name is needed.") : name.Trim();

    /// <summary>
    /// Refusals in this service use this type, which lets callers catch them apart from database
    /// errors.
    /// </summary>
    private static TransformationValidationException Invalid(string message) => new(message);
}
