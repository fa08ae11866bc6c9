/*
 * Adds a Newtonsoft.Json formatter to a single OK result so its body keeps property names as
 * declared instead of camel-cased ones, then returns the same result instance for chaining.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Buffers;
using System.Text.Json;

namespace ElnoVel.SourceData.Web.Extensions
{
    public static class Extensions
    {
        public static OkObjectResult PreventCamelCase(this OkObjectResult response)
        {
            JsonSerializerSettings settings = Microsoft.AspNetCore.Mvc.NewtonsoftJson.JsonSerializerSettingsProvider.CreateSerializerSettings();
            settings.ContractResolver = new DefaultContractResolver();

            var jsonOutputFormatter = new NewtonsoftJsonOutputFormatter(settings, ArrayPool<char>.Shared, new MvcOptions());
            // Only this result's formatters change; other responses keep the application-wide
            // serializer settings.
            response.Formatters.Add(jsonOutputFormatter);

            return response;
        }
    }
}
