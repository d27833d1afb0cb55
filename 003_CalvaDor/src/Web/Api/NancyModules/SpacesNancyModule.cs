/*
 * Registers system-scoped routes for spaces. Reads use the generic paged index, unpaged list-all
 * and load helpers. Create, modify, delete and both logo operations go through dedicated custom
 * responders, with no rule chains attached here.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class SpacesNancyModule : OctopusNancyModule
    {
        public SpacesNancyModule() : base(RouteScoping.System)
        {
            // The paged index sorts by the key from nameof, which yields the string Name. It
            // applies the default page size and partial-name search, and takes its link template
            // from the Index member of the space routes.
            Get["/spaces" ] = () =>
                this.Index<Space, SpaceResource>(nameof(Space.Name))
                    .WithDefaultItemsPerPage()
                    .WithRule(new SearchByPartialNameRule())
                    .WithDescription("Lists all of the spaces in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                    .WithLinkTemplate<IndexResponseDescriptor<Space,SpaceResource>, SpaceRoutes>(r => r.Index);

            // Uses the same sort key and name search as the index, but without a page size or a
            // link template.
            Get["/spaces/all"] = () =>
                this.ListAll<Space, SpaceResource>(nameof(Space.Name))
                    .WithRule(new SearchByPartialNameRule())
                    .WithDescription("Lists all of the spaces in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.");

            Get["/spaces/{id}"] = () =>
                this.Load<Space, SpaceResource>()
                    .WithDescription("Get a space");

            Post["/spaces" ] = () =>
                this.CustomAction<SpaceResource, CreateSpaceResponder>()
                    .WithDescription("Creates a new Space.");

            Put["/spaces/{id}"] = () =>
                this.CustomAction<SpaceResource, ModifySpaceResponder>()
                    .WithDescription("Modifies an existing space.");

            Get["/spaces/{id}/logo"] = () =>
                this.CustomAction<SpaceResource, SpaceLogoGetResponder>()
                    .WithDescription("Gets the logo associated with the space.");

            // The chained assignment binds one handler to both PUT and POST on the logo path, so
            // either verb reaches the same logo-put responder.
            Put["/spaces/{id}/logo"] = Post["/spaces/{id}/logo"] = () =>
                this.CustomAction<SpaceResource, SpaceLogoPutResponder>()
                    .WithDescription("Updates the logo associated with the space.");

            // Unlike the other write routes, delete uses the CustomAction overload that names no
            // resource type.
            Delete["/spaces/{id}"] = () =>
                this.CustomAction<DeleteSpaceResponder>()
                    .WithDescription("Deletes an existing project.");
        }
    }
}
