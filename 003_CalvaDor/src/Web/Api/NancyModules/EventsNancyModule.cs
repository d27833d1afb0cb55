/*
 * Exposes the audit event log as read-only routes: a single-event load by ID, a paged and
 * filterable event list, and four lookup lists (categories, agents, groups and document types).
 * Each route is built from a shared load or query helper, with a description attached. Some routes
 * also get link templates or anonymous access. The mixed route scoping lets these routes resolve
 * both with and without a space in the path.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class EventsNancyModule : OctopusNancyModule
    {
        public EventsNancyModule()
            : base(RouteScoping.Mixed)
        {
            // The {id} capture would also match "categories" or "agents", but Nancy scores literal
            // segments above captures, so the lookup routes below still win for those paths.
            Get["/events/{id}"] = () => this.Load<Event, EventResource>()
                .WithDescription("Gets a single event by ID.");

            // Filtering is done inside ListEventsResponder; the builder only adds the default page
            // size and the link template published at EventRoutes.Index.
            Get["/events"] = () => this.CustomQuery<EventResource, ListEventsResponder>()
                .WithDescription("List all of the the audit events collected to date. Events can be filtered by various criteria. Events will be ordered by the date of the event, descending.")
                .WithDefaultItemsPerPage()
                .WithLinkTemplate<ListEventsResponder, EventRoutes>(r => r.Index);

            // This route and the three after it skip authentication, unlike the two event routes
            // above, so an unauthenticated client can fetch these lookup values.
            Get["/events/categories"] = () => this.CustomQuery<EventCategoryResource, ListEventCategoriesResponder>()
                .WithDescription("Lists event categories.")
                .AllowAnonymousAccess()
                .WithLinkTemplate<ListEventCategoriesResponder, EventRoutes>(r => r.GetCategories);

            Get["/events/agents"] = () => this.CustomQuery<EventAgentResource, ListEventAgentsResponder>()
                .WithDescription("Lists event agents.")
                .AllowAnonymousAccess()
                .WithLinkTemplate<ListEventAgentsResponder, EventRoutes>(r => r.GetAgents);

            Get["/events/groups"] = () => this.CustomQuery<EventGroupResource, ListEventGroupsResponder>()
                .WithDescription("Lists subscription event groups.")
                .AllowAnonymousAccess()
                .WithLinkTemplate<ListEventGroupsResponder, EventRoutes>(r => r.GetGroups);

            Get["/events/documenttypes"] = () => this.CustomQuery<DocumentTypeResource, ListEventDocumentTypesResponder>()
                .WithDescription("Lists subscription event document types.")
                .AllowAnonymousAccess()
                .WithLinkTemplate<ListEventDocumentTypesResponder, EventRoutes>(r => r.GetDocumentTypes);
        }
    }
}
