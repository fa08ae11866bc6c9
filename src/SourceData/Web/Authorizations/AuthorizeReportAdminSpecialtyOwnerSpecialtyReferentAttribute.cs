/*
 * Authorization filter for report endpoints. A user who passes the
 * "Permission:dataContainer.allDataContainers.admin" policy is let through at once. Otherwise the
 * decision rests on the "reportId" route value and the specialty service, and a missing or
 * non-integer reportId forbids. With the constructor flag off, only IsUserReportOwnerAsync
 * decides. With it on, a "tabType" route value that parses to a SimpleReportTabType other than
 * Default still uses IsUserReportOwnerAsync, while a missing, unparseable or Default tab uses
 * IsUserSpecialtyOwnerOrAnyColumnReferentsAsync instead.
 */
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Specialty;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace ElnoVel.SourceData.Web.Authorizations
{
    /// <summary>  
    /// Module jogosultság ellenőrzéshez használt attribute osztály.  
    /// </summary>  
    public class AuthorizeReportAdminSpecialtyOwnerSpecialtyReferentAttribute : AuthorizeAttribute, IAsyncAuthorizationFilter
    {
        /// <summary>
        /// Chooses between the two ownership checks. It is set once per attribute usage in its
        /// constructor argument.
        /// </summary>
        private readonly bool _isAccessibleByReferentOrColumnSpecialty;

        public AuthorizeReportAdminSpecialtyOwnerSpecialtyReferentAttribute(bool isAccessibleByReferentOrColumnSpecialty)
        {
            _isAccessibleByReferentOrColumnSpecialty = isAccessibleByReferentOrColumnSpecialty;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var authorizationService = context.HttpContext.RequestServices.GetRequiredService<IAuthorizationService>();
            var specialtyService = context.HttpContext.RequestServices.GetRequiredService<ISpecialtyService>();

            // The policy is looked up by name, so this string must match a registered policy.
            var authorizationResult = await authorizationService.AuthorizeAsync(context.HttpContext.User, "Permission:dataContainer.allDataContainers.admin");
            if (!authorizationResult.Succeeded)
            {
                // Route values are read as strings. For example, "42" parses to 42, while "abc" or
                // a missing key falls through to the forbid branch.
                var reportIdObj = context.RouteData.Values["reportId"]?.ToString();
                var tabTypeObj = context.RouteData.Values["tabType"];

                if (int.TryParse(reportIdObj, out int reportId))
                {
                    if (_isAccessibleByReferentOrColumnSpecialty)
                    {
                        // Enum.TryParse also accepts numeric strings. For example, a tabType of
                        // "0" parses to whichever member has value 0.
                        if (tabTypeObj != null && Enum.TryParse(tabTypeObj.ToString(), out SimpleReportTabType tabType) &&
                            tabType != SimpleReportTabType.Default)
                        {
                            var isOwner = await specialtyService.IsUserReportOwnerAsync(reportId);
                            if (!isOwner)
                            {
                                // Setting Result short-circuits the request, and leaving it null
                                // lets the request continue.
                                context.Result = new ForbidResult();
                            }
                        }
                        else
                        {
                            var isOwner = await specialtyService.IsUserSpecialtyOwnerOrAnyColumnReferentsAsync(reportId);
                            if (!isOwner)
                            {
                                context.Result = new ForbidResult();
                            }
                        }
                    }
                    else
                    {
                        var isOwner = await specialtyService.IsUserReportOwnerAsync(reportId);
                        if (!isOwner)
                        {
                            context.Result = new ForbidResult();
                        }
                    }
                }
                else
                {
                    context.Result = new ForbidResult();
                }
            }
        }
    }
}
