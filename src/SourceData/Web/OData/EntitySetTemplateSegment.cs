/*
 * Route template segment for the entity set part of a data source OData path. It captures an
 * "{entityset}" route value and, when the request's EDM model has an entity set of that name, adds
 * an EntitySetSegment to the path being built.
 */
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElnoVel.SourceData.Web.OData
{
    public class EntitySetTemplateSegment : ODataSegmentTemplate
    {
        public override IEnumerable<string> GetTemplates(ODataRouteOptions options)
        {
            yield return "/{entityset}"; // resulting template -> /DataSource
        }

        public override bool TryTranslate(ODataTemplateTranslateContext context)
        {
            if (!context.RouteValues.TryGetValue("entityset", out var entitySetRouteValue))
            {
                return false;
            }

            // A non-string route value becomes null, which matches no entity set, so the method
            // returns false.
            var entitySetName = entitySetRouteValue as string;

            // Matching ignores case, so "orders" selects a set named "Orders".
            var entitySet = context.Model.EntityContainer.EntitySets().FirstOrDefault(e => string.Equals(entitySetName, e.Name, StringComparison.OrdinalIgnoreCase));
            if (entitySet != null)
            {
                var segment = new EntitySetSegment(entitySet);
                context.Segments.Add(segment);

                return true;
            }

            // EDM within datasource, not EF entities, so return false!
            return false;
        }
    }
}
