/*
 * Handles interruptions within a space. Callers can list them with paging and data-version
 * caching, load one by ID, submit form values for one, and read or take responsibility for one.
 * The list route's cached result is tagged by the Interruption table's data version. The
 * single-item load is flagged as dynamic, because its resource holds a form. The responsibility
 * path is served by one responder under both PUT and GET.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Nancy;
using CalvaDor.Web.Routes.Api;
using CalvaDor.Web.Security;

namespace CalvaDor.Web.Api.NancyModules
{
    public class InterruptionsNancyModule : OctopusNancyModule
    {
        public InterruptionsNancyModule() : base(RouteScoping.Space)
        {
            // The cache rule tags responses with the Interruption table's data version, so a
            // cached list stays valid only until that table changes.
            Get["/interruptions"] = () => this.CustomQuery<InterruptionResource, ListInterruptionsResponder>()
                .WithDescription("Lists interruptions for user attention. The results will be sorted by date from most recently to least recently created.")
                .WithLinkTemplate<ListInterruptionsResponder, InterruptionRoutes>(r => r.Index)
                .WithTableDataVersionCacheRule(new TableDataVersionTagProvider<Interruption>())
                .WithDefaultItemsPerPage();

            // IncludesDynamicContent marks this response as varying, since the resource carries a
            // generated form (see the inline note).
            Get["/interruptions/{id}"] = () => this.Load<Interruption, InterruptionResource>()
                .WithDescription("Gets a single interruption by ID."
                  //InterruptionResource includes a dynamic form
                ).IncludesDynamicContent();

            // Per its description, only the user responsible for the interruption may submit; the
            // check itself happens in SubmitInterruptionResponder.
            Post["/interruptions/{id}/submit"] = () => this.CustomAction<InterruptionResource, SubmitInterruptionResponder>()
                .WithDescription("Submits a dictionary of form values for the interruption. Only the user with responsibility for this interruption can submit this form.");

			// The PUT and GET on this path share one responder type, so that responder handles
			// both taking and reading responsibility; a change to it affects both verbs.
			Put["/interruptions/{id}/responsible"] = () => this.CustomAction<InterruptionResource, InterruptionResponsibilityResponder>()
                .WithDescription("Allows the current user to take responsibility for this interruption. Only users in one of the responsible teams on this interruption can take responsibility for it.");

			Get["/interruptions/{id}/responsible"] = () => this.CustomAction<InterruptionResource, InterruptionResponsibilityResponder>()
				.WithDescription("Gets the user that is currently responsible for this interruption.");
        }
    }
}
