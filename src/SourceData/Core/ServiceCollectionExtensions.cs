/*
 * Registers the source-data module's database context, services, MVC exception filter and
 * background worker against the given configuration. It returns the same collection so calls can
 * be chained.
 */
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.DataCleansings.Configuration;
using ElnoVel.SourceData.DataCleansings.Execution;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Export;
using ElnoVel.SourceData.Import;
using ElnoVel.SourceData.Organigram;
using ElnoVel.SourceData.Specialty;
using ElnoVel.SourceData.Transformation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElnoVel.SourceData;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSourceDataModule(this IServiceCollection services, IConfiguration configuration)
    {
        // The context uses SQLite, with the connection string named SourceData.
        services.AddDbContext<SourceDataDbContext>(o => o.UseSqlite(configuration.GetConnectionString("SourceData")));
        services.AddScoped<ISourceDataDefinitionService, SourceDataDefinitionService>();
        services.AddScoped<ISourceDataService, SourceDataService>();
        services.AddScoped<IDataContainerSettingsService, DataContainerSettingsService>();
        // Singleton: the organigram grants are read from configuration once, when it is first
        // resolved, and kept for the life of the process.
        services.AddSingleton<IOrganigramClaimService, OrganigramClaimService>();
        services.AddScoped<IInternalReportService, ReportService>();
        // The report exception filter is added to the global MVC filters, so it applies to every
        // action.
        services.Configure<MvcOptions>(o => o.Filters.Add<ReportExceptionFilter>());
        services.AddScoped<ITransformationService, TransformationService>();
        // SpecialtyService is registered once as itself, and both interfaces resolve that
        // registration, so within a scope they share one instance.
        services.AddScoped<SpecialtyService>();
        services.AddScoped<ISpecialtyService>(sp => sp.GetRequiredService<SpecialtyService>());
        services.AddScoped<ISpecialtyMasterDataService>(sp => sp.GetRequiredService<SpecialtyService>());
        services.AddScoped<ISourceDataExportService, SourceDataExportService>();
        // Singleton, unlike the other data services here, so a single instance serves the whole
        // process.
        services.AddSingleton<ISourceDataImportService, SourceDataImportService>();
        services.AddScoped<IDataCleansingService, DataCleansingService>();
        services.AddScoped<IDataCleansingRunnerService, DataCleansingRunnerService>();
        services.AddScoped<IDataContainerSavedViewService, DataContainerSavedViewService>();
        // TransformationUpdateWorker is started and stopped with the host.
        services.AddHostedService<TransformationUpdateWorker>();
        return services;
    }
}
