using AppFrm.Core.User;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Import;
using ElnoVel.SourceData.Specialty;

namespace ElnoVel.SourceData.Data;

/// <summary>Simple reports: definitions, data tabs and row edits (ReportService.cs parts); the Excel import into a
/// report (ReportService.Import.cs).</summary>
public partial interface IInternalReportService
{
    /// <summary>Puts into each row of a Modifications page the values the edits keep for it.</summary>
    Task ApplyReportModificationsAsync(SourceDataResult data);
}

public partial class ReportService : IInternalReportService
{
    private readonly SourceDataDbContext _db;
    private readonly ISourceDataDefinitionService _definitionService;
    private readonly ISourceDataService _sourceDataService;
    private readonly ISpecialtyService _specialtyService;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ISourceDataImportService _importService;

    public ReportService(SourceDataDbContext db, ISourceDataDefinitionService definitionService, ISourceDataService sourceDataService,
        ISpecialtyService specialtyService, ICurrentUserProvider currentUserProvider, ISourceDataImportService importService)
    {
        _db = db;
        _definitionService = definitionService;
        _sourceDataService = sourceDataService;
        _specialtyService = specialtyService;
        _currentUserProvider = currentUserProvider;
        _importService = importService;
    }

    public Task ApplyReportModificationsAsync(SourceDataResult data) => throw new NotImplementedException();
}
