/*
 * Wires the source data web module into the host: the permission provider, a migration handler,
 * OData-enabled controllers, the data source provider and the custom OData routing pieces. It then
 * appends this module's AutoMapper profile to the caller's list and adds this assembly as an
 * application part, so its controllers are discovered.
 */
using AppFrm.Core.Account;
using AppFrm.Core.ApplicationMigration;
using ElnoVel.SourceData.Web.OData;
using ElnoVel.SourceData.Web.Infrastructure;
using ElnoVel.SourceData.Web.ApplicationMigrations;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace ElnoVel.SourceData.Web.Module
{
    public static class ServiceCollectionExtensions
    {
        public static void AddSourceDataWebModule(this IServiceCollection services, System.Collections.Generic.List<AutoMapper.Profile> autoMapperProfiles)
        {
            services.AddSingleton<IModuleAuthorizationPermissionProvider, DataContainerModuleAuthorizationPermissionProvider>();
            services.AddScoped<IApplicationMigrationHandler<ApplicationDataMigration>, AddDataContainerAdminPermission>();

            services.AddControllers().AddOData();

            // TryAdd variants leave an earlier registration in place, so a host can register its
            // own IDataSourceProvider first, and repeated calls add no duplicate routing
            // providers.
            services.TryAddScoped<IDataSourceProvider, DataSourceProvider>();
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IApplicationModelProvider, ODataRoutingApplicationModelProvider>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<MatcherPolicy, ODataRoutingMatcherPolicy>());

            var thisAssembly = Assembly.GetAssembly(typeof(ServiceCollectionExtensions));

            // The caller's list is modified in place; a null list throws here, after the services
            // above are already registered.
            autoMapperProfiles.Add(new AutoMapperProfile());
            services.AddControllers().PartManager.ApplicationParts.Add(new AssemblyPart(thisAssembly));
        }
    }
}
