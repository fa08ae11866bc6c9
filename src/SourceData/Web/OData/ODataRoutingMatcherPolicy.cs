/*
 * Endpoint selector policy that completes OData routing for data source endpoints, whose EDM model
 * is known only after the "{datasource}" route value is read. For each candidate carrying OData
 * metadata it loads that data source's model and runs the template segments through the
 * translator. On success it records prefix, model and path on the request's OData feature and
 * copies translated values into the candidate's route values. Candidates whose translation fails
 * are marked invalid, so routing falls back to other endpoints.
 */
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Web.OData;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Abstracts;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Matching;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElnoVel.SourceData.Web.OData
{
    public class ODataRoutingMatcherPolicy : MatcherPolicy, IEndpointSelectorPolicy
    {
        private readonly IODataTemplateTranslator _translator;

        public ODataRoutingMatcherPolicy(IODataTemplateTranslator translator)
        {
            _translator = translator;
        }

        /// <summary>
        /// Matcher policies are applied in ascending Order.
        /// </summary>
        public override int Order { get { return 899; } }

        public bool AppliesToEndpoints(IReadOnlyList<Endpoint> endpoints)
        {
            // Returning false for endpoint sets without OData routing metadata keeps ApplyAsync
            // off unrelated requests.
            return endpoints.Any(e => e.Metadata.OfType<ODataRoutingMetadata>().FirstOrDefault() != null);
        }

        public Task ApplyAsync(HttpContext httpContext, CandidateSet candidates)
        {
            // Resolved per request because the provider is registered as scoped, while this policy
            // is a singleton.
            var dataSourceProvider = httpContext.RequestServices.GetRequiredService<IDataSourceProvider>();

            if (httpContext == null)
            {
                throw new ArgumentNullException(nameof(httpContext));
            }

            IODataFeature odataFeature = httpContext.ODataFeature();
            if (odataFeature.Path != null)
            {
                // OData routing has already run, so don't run it again.
                return Task.CompletedTask;
            }

            for (var i = 0; i < candidates.Count; i++)
            {
                ref CandidateState candidate = ref candidates[i];

                // Candidates that earlier policies have already ruled out are skipped.
                if (!candidates.IsValidCandidate(i))
                {
                    continue;
                }

                IODataRoutingMetadata odataMetadata = candidate.Endpoint.Metadata.OfType<IODataRoutingMetadata>().FirstOrDefault();
                if (odataMetadata != null)
                {
                    // Blocks on the async lookup. An unknown datasource throws
                    // InvalidOperationException outside the try below, so the exception leaves
                    // ApplyAsync instead of invalidating the candidate.
                    var edmModel = GetEdmModelAsync(candidate.Values, dataSourceProvider).Result;

                    // No model means the route lacks a usable datasource value, and the candidate
                    // is left valid and untouched.
                    if (edmModel == null)
                    {
                        continue;
                    }

                    // Route this candidate
                    ODataTemplateTranslateContext context = new ODataTemplateTranslateContext(
                        httpContext,
                        candidate.Endpoint,
                        candidate.Values,
                        edmModel);

                    try
                    {
                        // Translation uses the template segments above; any exception removes the
                        // candidate, as a path that does not match does.
                        ODataPath path = _translator.Translate(odataMetadata.Template, context);

                        if (path != null)
                        {
                            // Later successful candidates in this loop overwrite these values. The
                            // merge below then replaces, for example, the raw "key" string with
                            // the value EntitySetWithKeyTemplateSegment converted to the key's EDM
                            // type.
                            odataFeature.RoutePrefix = odataMetadata.Prefix;
                            odataFeature.Model = edmModel;
                            odataFeature.Path = path;

                            // Store captured values
                            MergeRouteValues(context.UpdatedValues, candidate.Values);
                        }
                        else
                        {
                            // A null path counts as no match.
                            candidates.SetValidity(i, false);
                            continue;
                        }
                    }
                    catch
                    {
                        // Need to ignore, the error will be handled by some other endpoints.
                        candidates.SetValidity(i, false);
                        continue;
                    }
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Copies every update over the candidate's values, replacing existing keys and adding new
        /// ones; keys absent from the updates keep their values.
        /// </summary>
        private static void MergeRouteValues(RouteValueDictionary updates, RouteValueDictionary source)
        {
            foreach (var kvp in updates)
            {
                source[kvp.Key] = kvp.Value;
            }
        }

        private static async Task<IEdmModel> GetEdmModelAsync(RouteValueDictionary routeValues, IDataSourceProvider dataSourceProvider)
        {
            if (routeValues == null)
            {
                // There isn't any route matched
                return null;
            }

            if (!routeValues.TryGetValue("datasource", out var datasourceRouteValue))
            {
                // No datasource? The route isn't matched yet.
                return null;
            }

            // Example: for .../Data/42/odata/..., the name is "42", which is found only if some
            // definition's Id.ToString() is "42".
            var datasourceName = datasourceRouteValue as string;

            if (datasourceName == null)
            {
                // Invalid datasource?
                return null;
            }

            // Each access to DataSources queries every definition again and builds all data
            // sources before this single lookup.
            IDataSource? dataSource;
            // Keys are the container ids as text, so the route value must match that text exactly.
            dataSourceProvider.DataSources.TryGetValue(datasourceName, out dataSource);

            if (dataSource == null)
            {
                throw new InvalidOperationException("EDM Source is not exist");
            }

            var edmModel = await dataSource.GetEdmModel();
            return edmModel;
        }
    }
}
