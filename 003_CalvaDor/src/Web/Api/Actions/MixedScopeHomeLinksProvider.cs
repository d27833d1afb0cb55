/*
 * Builds a fixed list of ten named links pointing at route templates from the injected ApiRoutes.
 * The links cover events and their lookup lists, invitations, scoped user roles, tasks, task types
 * and teams.
 */
using System.Collections.Generic;
using CalvaDor.Web.Routes;

namespace CalvaDor.Web.Api.Actions
{
    public class MixedScopeHomeLinksProvider
    {
        readonly ApiRoutes routes;

        public MixedScopeHomeLinksProvider(ApiRoutes routes)
        {
            this.routes = routes;
        }

        /// <summary>
        /// The property is an iterator, so every enumeration creates fresh ResourceLink objects in
        /// this fixed order. Nothing is cached between calls.
        /// </summary>
        public IEnumerable<ResourceLink> MixedScopeLinks
        {
            get
            {
                yield return new ResourceLink("Events", routes.Events.Template);
                yield return new ResourceLink("EventAgents", routes.Events.GetAgents);
                yield return new ResourceLink("EventCategories", routes.Events.GetCategories);
                yield return new ResourceLink("EventGroups", routes.Events.GetGroups);
                yield return new ResourceLink("EventDocumentTypes", routes.Events.GetDocumentTypes);
                yield return new ResourceLink("Invitations", routes.Invitations.Index);
                yield return new ResourceLink("ScopedUserRoles", routes.ScopedUserRoles.Template);
                yield return new ResourceLink("Tasks", routes.Tasks.Template);
                yield return new ResourceLink("TaskTypes", routes.Tasks.TaskTypes);
                yield return new ResourceLink("Teams", routes.Teams.Template);
            }
        }
    }
}
