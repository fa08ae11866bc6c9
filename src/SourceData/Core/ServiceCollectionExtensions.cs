using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Organigram;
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
        services.AddDbContext<SourceDataDbContext>(o => o.UseSqlite(configuration.GetConnectionString("SourceData")));
        services.AddScoped<ISourceDataDefinitionService, SourceDataDefinitionService>();
        services.AddScoped<ISourceDataService, SourceDataService>();
        services.AddSingleton<IOrganigramClaimService, OrganigramClaimService>();
        services.AddScoped<IInternalReportService, ReportService>();
        services.Configure<MvcOptions>(o => o.Filters.Add<ReportExceptionFilter>());
        services.AddScoped<ITransformationService, TransformationService>();
        return services;
    }
}
