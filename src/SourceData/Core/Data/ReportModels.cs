using ElnoVel.SourceData.Definition;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;

namespace ElnoVel.SourceData.Data;

public class AddSimpleReportCommand
{
    public string ReportName { get; set; }
    public int SourceDataContainerDefinitionId { get; set; }
    public List<SimpleReportColumn> Columns { get; set; } = new();
    public List<SortingColumn> SortingColumns { get; set; } = new();
    public int? SpecialtyId { get; set; }
}

/// <summary>A source column, or with Expression (SQL over the source's [displayed names]) a computed column of the Type.</summary>
public class SimpleReportColumn
{
    /// <summary>The report column's id (update only).</summary>
    public int? Id { get; set; }
    public int? SourceDataColumnId { get; set; }
    public string DisplayedName { get; set; }
    public string Expression { get; set; }
    public DataContainerDataType Type { get; set; }
}

/// <summary>Renames the report and renames, reorders or removes its columns (by Id).</summary>
public class UpdateSimpleReportCommand
{
    public int ReportId { get; set; }
    public string ReportName { get; set; }
    public List<SimpleReportColumn> Columns { get; set; } = new();
    public List<SortingColumn> SortingColumns { get; set; } = new();
}

public class CopySimpleReportCommand
{
    public int ReportId { get; set; }
    public string ReportName { get; set; }
}

public class SimpleReportValidateComputedColumnExpressionCommand
{
    public int SourceDataContainerDefinitionId { get; set; }
    public string Expression { get; set; }
}

public class SimpleReportModificationFilters
{
    public bool Add { get; set; }
    public bool Modify { get; set; }
    public bool Remove { get; set; }
}

/// <summary>Start or end the current user's editing; ForcedEnd ends anyone's, for a user allowed to force it.</summary>
public enum SimpleReportUpdateModificationStatus
{
    Start = 0,
    End = 1,
    ForcedEnd = 2
}

/// <summary>Who edits a report's rows; one editor per report.</summary>
public class SimpleReportEditing
{
    public int Id { get; set; }
    public int ReportId { get; set; }
    public string UserName { get; set; }
    public DateTime StartedAt { get; set; }
}

public class ReportModifyDataRowException(string message) : Exception(message);

/// <summary>An invalid report definition or request.</summary>
public class ReportValidationException(string message) : Exception(message);

public class ReportTabTypeValidationException(string message) : ReportValidationException(message);

/// <summary>400 for refused report edits, invalid requests, unreadable JSON and values unfit for their column
/// (FormatException); 403 for denied access.</summary>
public class ReportExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        context.Result = context.Exception switch
        {
            ReportModifyDataRowException or ReportValidationException or JsonException or FormatException => new BadRequestObjectResult(new { context.Exception.Message }),
            UnauthorizedAccessException => new ForbidResult(),
            _ => null
        };
        context.ExceptionHandled = context.Result != null;
    }
}
