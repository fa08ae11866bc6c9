/*
 * Attaches OData route selectors to the data container controller's actions and to the metadata
 * controller under a per-data-source prefix. The constructor registers that prefix as an OData
 * route component, and OnProvidersExecuted matches controllers by name and gives each recognized
 * action a GET selector with a segment template. The models used here are only shells:
 * ODataRoutingMatcherPolicy resolves each data source's real EDM model per request and runs the
 * segment templates against it.
 */
using ElnoVel.SourceData.Definition;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using System;
using System.Linq;

namespace ElnoVel.SourceData.Web.OData
{
    /// <summary>
    /// The custom Application model provider for controllers with [action] routes which are derived from ODataController
    /// </summary>
    public class ODataRoutingApplicationModelProvider : IApplicationModelProvider
    {
        public ODataRoutingApplicationModelProvider(IOptions<ODataOptions> options)
        {
            // This array and the one in OnProvidersExecuted must list the same types, because each
            // registered prefix needs matching selectors.
            var dataContainerTypeList = new DataContainerType[] { DataContainerType.DataContainer };
            foreach (var dataContainerType in dataContainerTypeList)
            {
                // The doubled braces emit a literal route parameter, so for DataContainer the
                // prefix is "api/DataContainer/Data/{datasource}/odata".
                var routeName = $"api/{dataContainerType}/Data/{{datasource}}/odata";
                // EdmCoreModel.Instance serves only as a placeholder; the per-request model takes
                // its place during matching.
                options.Value.AddRouteComponents(routeName, EdmCoreModel.Instance);
            }
        }

        public int Order => 90;

        /// <summary>
        /// The framework's providers fill context.Result.Controllers during the executing phase, so
        /// the selectors are added here, once the controllers exist.
        /// </summary>
        public void OnProvidersExecuted(ApplicationModelProviderContext context)
        {
            // One empty model is shared by every selector; route matching swaps in each data
            // source's own model.
            var edmModel = new EdmModel();

            var dataContainerTypeList = new DataContainerType[] { DataContainerType.DataContainer };
            foreach (var dataContainerType in dataContainerTypeList)
            {
                string prefix = $"api/{dataContainerType}/Data/{{datasource}}/odata";

                foreach (var controller in context.Result.Controllers)
                {
                    // The nameof expression with Replace gives "DataContainerOData", the name MVC
                    // assigns that controller after dropping the "Controller" suffix.
                    if (controller.ControllerName == nameof(DataContainerODataController).Replace("Controller", ""))
                    {
                        ProcessHandleAll(prefix, edmModel, controller);
                    }
                    else if (controller.ControllerName == "Metadata")
                    {
                        ProcessMetadata(prefix, edmModel, controller);
                    }
                }
            }
        }

        public void OnProvidersExecuting(ApplicationModelProviderContext context)
        {
        }

        private void ProcessHandleAll(string prefix, IEdmModel model, ControllerModel controllerModel)
        {
            foreach (var action in controllerModel.Actions)
            {
                // Each action name maps to one template, and actions with other names get no
                // selector from this provider. Combined with the prefix, GetNavigation answers GET
                // .../odata/{entityset}/{key}/{navigation}.
                if (action.ActionName == "GetNavigation")
                {
                    var template = new ODataPathTemplate(
                       new EntitySetTemplateSegment(),
                       new EntitySetWithKeyTemplateSegment(),
                       new NavigationTemplateSegment());

                    action.AddSelector("get", prefix, model, template);
                }

                else if (action.ActionName == "GetName")
                {
                    var template = new ODataPathTemplate(
                        new EntitySetTemplateSegment(),    // /DataContainer
                        new EntitySetWithKeyTemplateSegment(), // /DataContainer({id}),
                        new StaticNameSegment());

                    action.AddSelector("get", prefix, model, template);
                }
                else if (action.ActionName == "Get")
                {
                    // One parameter selects the collection route .../odata/{entityset}; any other
                    // count, including zero, selects the keyed route .../odata/{entityset}/{key}.
                    if (action.Parameters.Count == 1)
                    {
                        var template = new ODataPathTemplate(
                       new EntitySetTemplateSegment());    // /DataContainer

                        action.AddSelector("get", prefix, model, template);
                    }
                    else
                    {
                        ODataPathTemplate template = new ODataPathTemplate(
                        new EntitySetTemplateSegment(),    // /DataContainer
                        new EntitySetWithKeyTemplateSegment()); // /DataContainer({id}),

                        action.AddSelector("get", prefix, model, template);
                    }
                }
            }
        }

        private void ProcessMetadata(string prefix, IEdmModel model, ControllerModel controllerModel)
        {
            foreach (var action in controllerModel.Actions)
            {
                if (action.ActionName == "GetMetadata")
                {
                    // MetadataSegmentTemplate appends the standard $metadata segment after the
                    // prefix.
                    var template = new ODataPathTemplate(MetadataSegmentTemplate.Instance);
                    action.AddSelector("get", prefix, model, template);
                }

                if (action.ActionName == "GetServiceDocument")
                {
                    // An empty template binds the service document to the prefix itself.
                    var template = new ODataPathTemplate();
                    action.AddSelector("get", prefix, model, template);
                }
            }
        }
    }
}
