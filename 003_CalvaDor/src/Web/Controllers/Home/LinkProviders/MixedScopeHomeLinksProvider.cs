/*
 * Supplies the fixed set of home-document links that come from the mixed route set. Each link
 * pairs a client-facing name with a route template or action address.
 */
using Octopus.Core.Routes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Web.Controllers.Home.LinkProviders;

public static class MixedScopeHomeLinksProvider
{
    public static ResourceLink[] MixedScopeLinks
    {
        get
        {
            var mixedRoutes = Route.Api.ForMixed();
            // A new array is allocated on each read of the property, so a caller that overwrites a
            // slot does not affect later readers. It always holds twelve entries.
            return new ResourceLink[]
            {
                new("Events", mixedRoutes.Events.Template),
                new("EventAgents", mixedRoutes.Events.GetAgents),
                new("EventCategories", mixedRoutes.Events.GetCategories),
                new("EventGroups", mixedRoutes.Events.GetGroups),
                new("EventDocumentTypes", mixedRoutes.Events.GetDocumentTypes),
                new("Invitations", mixedRoutes.Invitations.Index),
                new("ScopedUserRoles", mixedRoutes.ScopedUserRoles.Template),
                new("Tasks", mixedRoutes.Tasks.Template),
                new("TaskTypes", mixedRoutes.Tasks.TaskTypes),
                new("Teams", mixedRoutes.Teams.Template),
                new("TeamMembership", mixedRoutes.TeamMembership.Index),
                new("TeamMembershipPreviewTeam", mixedRoutes.TeamMembership.PreviewTeam)
            };
        }
    }
}
