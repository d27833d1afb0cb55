/*
 * Registers the system-scoped HTTP routes for community step templates: reading one or a paged
 * list, fetching a template's logo, reading the installed template built from one, and installing
 * or updating it. When Nancy matches a route it runs that route's lambda. The lambda hands off to
 * a base-class helper (Load, Index or CustomAction) whose generic arguments choose the stored
 * model, the resource shape and the responder that does the work.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Authorization;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class CommunityActionTemplatesNancyModule : OctopusNancyModule
    {
        public CommunityActionTemplatesNancyModule() :
            base(RouteScoping.System)
        {
            Get["/communityactiontemplates/{id}"] = () => Load<CommunityActionTemplate, Core.Resources.CommunityActionTemplateResource>()
                .WithDescription("Gets a single community step template.");

            Get["/communityactiontemplates"] = () => Index<CommunityActionTemplate, Core.Resources.CommunityActionTemplateResource>()
                .WithDefaultItemsPerPage()
                .WithDescription(string.Empty)
                .WithLinkTemplate<CommunityActionTemplateRoutes>(r => r.Index);

            // The trailing ? makes spaceId an optional capture in Nancy, so this route matches
            // both with and without a final space segment.
            Get["/communityactiontemplates/{id}/actiontemplate/{spaceId?}"] = () => CustomAction<Core.Resources.ActionTemplateResource, ActionTemplateBasedOnCommunityActionTemplateResponder>()
                .WithDescription("Gets installed version of the template.");

            Get["/communityactiontemplates/{id}/logo"] = () => CustomAction<Core.Resources.CommunityActionTemplateResource, CommunityActionTemplateLogoGetResponder>()
                .WithDescription("Gets the logo associated with the community step template.");

            // POST and PUT below share this path and optional spaceId. Nancy dispatches on the
            // verb, so each request reaches only one of the two responders.
            Post["/communityactiontemplates/{id}/installation/{spaceId?}"] = () =>
                CustomAction<Core.Resources.CommunityActionTemplateResource, CommunityActionTemplateInstallationPostActionResponder>()
                    .WithDescription("Installs community step template.");

            Put["/communityactiontemplates/{id}/installation/{spaceId?}"] = () =>
                CustomAction<Core.Resources.CommunityActionTemplateResource, CommunityActionTemplateInstallationPutActionResponder>()
                    .WithDescription("Updates installed community step template to the latest version.");
        }
    }
}
