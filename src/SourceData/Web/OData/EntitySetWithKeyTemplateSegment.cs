using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElnoVel.SourceData.Web.OData
{
    /// <summary>
    /// Translates "/{key}" after the entity set, converting the literal key to the EDM type of the
    /// set's key property.
    /// </summary>
    public class EntitySetWithKeyTemplateSegment : ODataSegmentTemplate
    {
        public override IEnumerable<string> GetTemplates(ODataRouteOptions options)
        {
            yield return "/{key}"; // resulting template -> /DataSource({id})
        }

        public override bool TryTranslate(ODataTemplateTranslateContext context)
        {
            if (!context.RouteValues.TryGetValue("entityset", out var entitySetRouteValue))
            {
                return false;
            }

            if (!context.RouteValues.TryGetValue("key", out var keyRouteValue))
            {
                return false;
            }

            var entitySetName = entitySetRouteValue as string;
            var keyValue = keyRouteValue as string;

            var entitySet = context.Model.EntityContainer.EntitySets().FirstOrDefault(e => string.Equals(entitySetName, e.Name, StringComparison.OrdinalIgnoreCase));
            if (entitySet != null)
            {
                // Take the first key property as key
                var entitySetSegment = new EntitySetSegment(entitySet);
                var edmType = entitySetSegment.EntitySet.EntityType();

                var keyProperties = edmType.Key();
                // Only the first key property is used; composite keys are reduced to that one
                // property.
                IEdmProperty keyProperty = keyProperties.First();

                // Throws if the literal does not parse as the key type; the matcher policy catches
                // this and skips the candidate.
                object newKeyValue = ODataUriUtils.ConvertFromUriLiteral(keyValue!, ODataVersion.V4, context.Model, keyProperty.Type);

                context.UpdatedValues["key"] = newKeyValue;

                // A temporary workaround to fix keys with string values and the issue
                // here https://github.com/OData/WebApi/blob/master/src/Microsoft.AspNet.OData.Shared/UriParser/ConvertingQueryBinder.cs#L630
                // OData cannot convert string key values to constant node due to lack of edm type so we
                // fix it by build the edm type ourself.

                string odataParamKey = "DF908045-6922-46A0-82F2-2F6E7F43D1B1" + "_key";
                // Key lookups read this parameter value by this exact name, so it must match what
                // binds the key; the stored type lets a string key become a typed constant.
                context.UpdatedValues[odataParamKey] = new ODataParameterValue(newKeyValue, keyProperty.Type);

                IDictionary<string, object> keys = new Dictionary<string, object>();
                keys[keyProperty.Name] = newKeyValue;

                var keySegment = new KeySegment(keys, edmType, entitySetSegment.EntitySet);

                // Order matters: the later segment templates read the last segment and expect the
                // KeySegment directly after the entity set segment.
                context.Segments.Add(entitySetSegment);
                context.Segments.Add(keySegment);

                return true;
            }

            // EDM within datasource, not EF entities, so return false!
            return false;
        }
    }
}
