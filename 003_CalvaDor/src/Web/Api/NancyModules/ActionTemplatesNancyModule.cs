/*
 * Registers the space-scoped HTTP routes for action templates, mapping each verb and path to
 * either a generic handler (list, load, create, modify, background delete) or a custom responder,
 * and attaching a description and a chain of rules to each. Reads come in three forms: an unpaged
 * full list, a paged index with partial-name search, and per-template version, usage and logo
 * lookups. Writes go through Create or Modify, each with its own rule chain, while deletion runs
 * in the background. All routes are registered in the constructor, so they exist as soon as Nancy
 * builds the module.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ActionTemplatesNancyModule : OctopusNancyModule
    {
        public ActionTemplatesNancyModule() : base(RouteScoping.Space)
        {
            // Unlike the index route below, this listing carries no default page size or search
            // rule, and it orders by the Name property.
            Get["/actiontemplates/all"] = () => ListAll<ActionTemplate, ActionTemplateResource>("Name")
                .WithDescription("Lists the all of the action templates in the supplied Octopus Deploy Space. The results will be sorted by name.");

            // The /all and /search paths also fit the /actiontemplates/{id} shape. Nancy scores
            // literal segments above captures, so those paths are not read as IDs.
            Get["/actiontemplates/{id}"] = () => Load<ActionTemplate, ActionTemplateResource>()
                .WithDescription("Gets a single action template by ID.");

            // The trailing ? makes the version capture optional, so /actiontemplates/{id}/versions
            // also matches this route, with no version value.
            Get["/actiontemplates/{id}/versions/{version?}"] = () => CustomAction<ActionTemplateResource, ActionTemplateVersionGetResponder>()
                .WithDescription("Gets specific version of action template.");

            Get["/actiontemplates/{id}/usage"] = () => CustomAction<ActionTemplateResource, ActionTemplateUsageResponder>()
                .WithDescription("Gets a list of all steps/deployment processes that use a given action template.");

            // This is the paged index. It sorts on Name, gets a default page size, filters through
            // SearchByPartialNameRule, and builds its links from ActionTemplateRoutes.Index.
            Get["/actiontemplates"] = () => Index<ActionTemplate, ActionTemplateResource>("Name", false)
                .WithDescription(
                    "Lists all of the action templates in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                .WithDefaultItemsPerPage()
                .WithRule(new SearchByPartialNameRule())
                .WithLinkTemplate<IndexResponseDescriptor<ActionTemplate, ActionTemplateResource>, ActionTemplateRoutes>(r => r.Index);

            // This is the only route here that binds ActionTemplateSearchResource instead of
            // ActionTemplateResource.
            Get["/actiontemplates/search"] = () => CustomAction<ActionTemplateSearchResource, ActionTemplatesSearchResponder>()
                .WithDescription("Lists all available action templates including built-in, custom and community contributed step templates.");

            // The logo reads are keyed by {typeOrId} rather than {id}. Both GET logo routes share
            // the same responder and differ only in the version segment.
            Get["/actiontemplates/{typeOrId}/logo"] = () => CustomAction<ActionTemplateResource, ActionTemplateLogoGetResponder>()
                .WithDescription("Gets the logo associated with the latest version of action template.");

            Get["/actiontemplates/{typeOrId}/versions/{version}/logo"] = () => CustomAction<ActionTemplateResource, ActionTemplateLogoGetResponder>()
                .WithDescription("Gets the logo associated with specific version of the action template.");

            // The chained assignment gives PUT and POST the same handler delegate, so a logo
            // upload works with either verb.
            Put["/actiontemplates/{id}/logo"] = Post["/actiontemplates/{id}/logo"] = () => CustomAction<ActionTemplateResource, ActionTemplateLogoPutResponder>()
                .WithDescription("Updates the logo associated with the latest version of the action template.");

            Post["/actiontemplates"] = () => Create<ActionTemplate, ActionTemplateResource>()
                .WithDescription("Creates a new action template.")
                .WithRule(new StepsWithDepricatedPropertiesWillBeCorrectedRule())
                .WithRule(new PackagePropertiesWillBePolyfilledRule());
            
            // Create and Modify both attach the package polyfill rule. Only Modify adds the
            // custom-only check, the rule that stores the current template, and the version
            // increment, while Create instead gets the deprecated-property correction.
            Put["/actiontemplates/{id}"] = () => Modify<ActionTemplate, ActionTemplateResource>()
                .WithDescription("Modifies an existing action template.")
                .WithRule(new OnlyCustomActionTemplatesCanBeUpdatedDirectly())
                .WithRule(new StoreCurrentActionTemplateRule())
                .WithRule(new PackagePropertiesWillBePolyfilledRule())
                .WithRule(new ActionTemplateVersionWillBeIncremented());
            
            Delete["/actiontemplates/{id}"] = () => DeleteOnBackground<ActionTemplate, ActionTemplateResource>()
                .WithDescription("Deletes an existing action template and all its versions.")
                .WithRule(new DeleteActionTemplateVersionsRule());

            // Actions.DeploymentActionUpdate resolves through the enclosing CalvaDor.Web.Api
            // namespace to reach the responder type. The route binds ActionsUpdateResource.
            Post["/actiontemplates/{id}/actionsUpdate"] = () => CustomAction<ActionsUpdateResource, Actions.DeploymentActionUpdate.ActionTemplateActionsUpdateResponder>()
                .WithDescription("Updates deployment actions to specific version of action template");
        }
    }
}
