/*
 * Command classes, one pair per kind of transformation step. An Add command's public properties
 * are serialized to JSON as the step's stored settings. The matching Modify command adds only a
 * StepId, which finds the step and is removed before storing. StepDataSource names a second input,
 * either a data container or another transformation. Column names in these commands are matched
 * trimmed and ignoring case.
 */
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Transformation.DTOs;

namespace ElnoVel.SourceData.Transformation.Steps
{
    /// <summary>A second source (or the first): a container or another transformation.</summary>
    public class StepDataSource
    {
        /// <summary>
        /// Transformation reads TransformationId and any other value reads DataContainerId; only
        /// the chosen id must be set, or composing fails with "No source is chosen."
        /// </summary>
        public DataTransformationDataSourceType DataSourceType { get; set; }
        public int? DataContainerId { get; set; }
        public int? TransformationId { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation
{
    /// <summary>
    /// Has no StepId: saving changes the transformation's Source step, found by type, and this
    /// class is listed under its own type because its base class is not.
    /// </summary>
    public class ModifySourceTransformationStepCommand : Steps.StepDataSource
    {
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.SelectColumns
{
    public class SelectColumn
    {
        public string Name { get; set; }
        /// <summary>
        /// Null or blank keeps the column as it is; otherwise the trimmed text becomes its name and
        /// displayed name and only its type is kept.
        /// </summary>
        public string NewName { get; set; }
    }

    public class AddSelectColumnsStepCommand
    {
        public List<SelectColumn> Columns { get; set; } = new();
    }

    public class ModifySelectColumnsStepCommand : AddSelectColumnsStepCommand
    {
        /// <summary>
        /// Must name a step of the same type in the same transformation; it is removed from the
        /// stored settings.
        /// </summary>
        public int StepId { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.GroupBy
{
    /// <summary>
    /// Each name, upper-cased, is the SQL function used (Avg becomes AVG); settings keep the
    /// numeric value, so renumbering changes stored steps.
    /// </summary>
    public enum AggregateFunction
    {
        Sum = 0,
        Count = 1,
        Min = 2,
        Max = 3,
        Avg = 4
    }

    public class GroupByAggregate
    {
        public string Column { get; set; }
        public AggregateFunction Function { get; set; }
        /// <summary>
        /// Null or blank gives the function then the column as typed, e.g. Sum of Amount becomes
        /// SumAmount.
        /// </summary>
        public string NewName { get; set; }
    }

    public class AddGroupByStepCommand
    {
        /// <summary>
        /// Empty means no GROUP BY, so the aggregates give one row over all input rows.
        /// </summary>
        public List<string> KeyColumns { get; set; } = new();
        public List<GroupByAggregate> Aggregates { get; set; } = new();
    }

    public class ModifyGroupByStepCommand : AddGroupByStepCommand
    {
        public int StepId { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.Merge
{
    public enum JoinType
    {
        Inner = 0,
        Left = 1,
        Right = 2,
        Full = 3
    }

    public class JoinColumn
    {
        public string LeftColumn { get; set; }
        public string RightColumn { get; set; }
    }

    /// <summary>Joins the second source; its columns come in under ColumnPrefix + name.</summary>
    public class AddMergeStepCommand : Steps.StepDataSource
    {
        public List<JoinColumn> JoinColumns { get; set; } = new();
        public JoinType JoinType { get; set; }
        /// <summary>
        /// Put before each taken column's name and displayed name; null adds nothing, and a
        /// resulting name that clashes with an input column is refused.
        /// </summary>
        public string ColumnPrefix { get; set; }
    }

    public class ModifyMergeStepCommand : AddMergeStepCommand
    {
        public int StepId { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.TableMerge
{
    /// <summary>A merge that takes over only the named columns of the second source (as ColumnPrefix + name).</summary>
    public class AddTableMergeStepCommand : Merge.AddMergeStepCommand
    {
        /// <summary>
        /// At least one name from the second source; Merge settings are read into this class too,
        /// and a Merge step ignores this list.
        /// </summary>
        public List<string> Columns { get; set; } = new();
    }

    public class ModifyTableMergeStepCommand : AddTableMergeStepCommand
    {
        public int StepId { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.Union
{
    public class AddUnionStepCommand : Steps.StepDataSource
    {
    }

    public class ModifyUnionStepCommand : AddUnionStepCommand
    {
        public int StepId { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.FilterRows
{
    public class AddFilterRowsStepCommand
    {
        public string Expression { get; set; }
    }

    public class ModifyFilterRowsStepCommand : AddFilterRowsStepCommand
    {
        public int StepId { get; set; }
    }

    public class ValidateFilterRowsExpression
    {
        public int TransformationId { get; set; }
        /// <summary>The step whose input the expression reads; null for the end of the transformation.</summary>
        public int? StepId { get; set; }
        public string Expression { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.ComputedColumn
{
    public class AddComputedColumnStep
    {
        public string Name { get; set; }
        public DataContainerDataType Type { get; set; }
        public string Expression { get; set; }
    }

    public class ModifyComputedColumnStep : AddComputedColumnStep
    {
        public int StepId { get; set; }
    }

    public class ValidateComputedColumnExpression
    {
        public int TransformationId { get; set; }
        public int? StepId { get; set; }
        public string Expression { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.SimpleReport
{
    public class AddSimpleReportStepCommand
    {
        public int ReportId { get; set; }
    }

    public class ModifySimpleReportStepCommand : AddSimpleReportStepCommand
    {
        public int StepId { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.ExtractColumns
{
    /// <summary>Takes the prefixed columns of an earlier merge out as plain columns (prefix removed), dropping the rest.</summary>
    public class AddExtractColumnsStep
    {
        public string ColumnPrefix { get; set; }
        /// <summary>
        /// Names without the prefix; each prefix + name must be in the input, e.g. prefix c_ with
        /// input Id, c_Name, c_City and [Name] gives Id, Name.
        /// </summary>
        public List<string> Columns { get; set; } = new();
    }

    public class ModifyExtractColumnsStep : AddExtractColumnsStep
    {
        public int StepId { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.StoreToDataContainer
{
    public class ColumnMapping
    {
        public string SourceColumn { get; set; }
        public string TargetColumn { get; set; }
    }

    public class AddStoreToDataContainerStepCommand
    {
        public int TargetDataContainerId { get; set; }
        public List<ColumnMapping> ColumnMappings { get; set; } = new();
    }

    public class ModifyStoreToDataContainerStepCommand : AddStoreToDataContainerStepCommand
    {
        public int StepId { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.Custom
{
    public class AddCustomStepCommand
    {
        public string StepDefinitionName { get; set; }
        /// <summary>
        /// Become the named step's settings: a value starting with '[' or '{' is parsed as JSON,
        /// any other stays text, e.g. Expression = Amount &gt; 0 for FilterRows.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } = new();
    }

    public class ModifyCustomStepCommand : AddCustomStepCommand
    {
        public int StepId { get; set; }
    }
}

namespace ElnoVel.SourceData.Transformation.Steps.RawSql
{
    public class AddRawSqlStepCommand
    {
        public string Sql { get; set; }
    }

    public class ModifyRawSqlStepCommand : AddRawSqlStepCommand
    {
        public int StepId { get; set; }
    }

    public class ValidateRawSqlExpression
    {
        public string Expression { get; set; }
    }
}
