/*
 * Matches a literal "/Name" segment after a keyed entity and translates it into a property segment
 * for that entity's "Name" property.
 */
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.OData.UriParser;
using System.Collections.Generic;
using System.Linq;

namespace ElnoVel.SourceData.Web.OData
{
    public class StaticNameSegment : ODataSegmentTemplate
    {
        public override IEnumerable<string> GetTemplates(Microsoft.AspNetCore.OData.Routing.ODataRouteOptions options)
        {
            yield return $"/Name";
        }

        public override bool TryTranslate(ODataTemplateTranslateContext context)
        {
            // Depends on EntitySetWithKeyTemplateSegment having just added a KeySegment; otherwise
            // the dereference below throws, and the matcher policy drops the candidate.
            KeySegment keySegment = context.Segments.Last() as KeySegment;

            Microsoft.OData.Edm.IEdmEntityType edmType = keySegment!.EdmType as Microsoft.OData.Edm.IEdmEntityType;

            // An entity without "Name" fails translation.
            var nameProperty = edmType!.Properties().FirstOrDefault(p => p.Name == "Name");
            // The lookup is case-sensitive, so only a property spelled exactly "Name" matches.
            if (nameProperty != null)
            {
                PropertySegment propertySegment = new PropertySegment(nameProperty as Microsoft.OData.Edm.IEdmStructuralProperty);

                context.Segments.Add(propertySegment);

                return true;
            }

            return false;
        }
    }
}
