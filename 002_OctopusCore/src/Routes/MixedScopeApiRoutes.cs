/*
 * Collects route groups for code that may run inside or outside a space; only ActionTemplatesV2
 * receives the stored builder, and the others are created with new().
 */
using Octopus.Core.Routes.Api;

namespace Octopus.Core.Routes
{
    public class MixedScopeApiRoutes
    {
        private readonly RouteBuilder routeBuilder;

        /// <summary>
        /// A set of routes which can reside in any space
        /// </summary>
        public MixedScopeApiRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// Each access builds a fresh value; ActionTemplateV2Routes holds only the builder, so this
        /// is cheap and keeps the caller's space scope.
        /// </summary>
        public ActionTemplateV2Routes ActionTemplatesV2 => new(routeBuilder);
        public EventRoutes Events => new();
        public InvitationRoutes Invitations => new();
        public ScopedUserRoleRoutes ScopedUserRoles => new();
        public TaskRoutes Tasks => new();
        public TeamMembershipRoutes TeamMembership => new();
        public TeamRoutes Teams => new();
        public UserPermissionRoutes UserPermissions => new();
        public UserTeamRoutes UserTeams => new();
    }
}
