/*
 * Translates the navigation part of a ".../{entityset}/{key}/{navigation}" path by appending a
 * NavigationPropertySegment for the keyed entity. It runs after the entity set and key segments
 * and reads the key segment they leave at the end of the path.
 */
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.OData.UriParser;
using System.Collections.Generic;
using System.Linq;

namespace ElnoVel.SourceData.Web.OData
{
    public class NavigationTemplateSegment : ODataSegmentTemplate
    {
        public override IEnumerable<string> GetTemplates(Microsoft.AspNetCore.OData.Routing.ODataRouteOptions options)
        {
            yield return "/{navigation}";
        }

        public override bool TryTranslate(ODataTemplateTranslateContext context)
        {
            if (!context.RouteValues.TryGetValue("navigation", out var navigation))
            {
                return false;
            }

            var navigationName = navigation as string;

            // Requires the last segment to be a KeySegment: with no segments Last throws, and with
            // another segment type the dereference below throws, so the matcher policy drops the
            // candidate.
            KeySegment keySegment = context.Segments.Last() as KeySegment;

            Microsoft.OData.Edm.IEdmEntityType edmType = keySegment!.EdmType as Microsoft.OData.Edm.IEdmEntityType;

            // Unlike entity set names, navigation property names match case-sensitively.
            var navigationProperty = edmType!.NavigationProperties().FirstOrDefault(n => n.Name == navigationName);
            if (navigationProperty != null)
            {
                var navigationSource = keySegment.NavigationSource;
                var navigationSegment = new NavigationPropertySegment(navigationProperty, navigationSource);

                context.Segments.Add(navigationSegment);

                return true;
            }

            return false;
        }
    }
}
