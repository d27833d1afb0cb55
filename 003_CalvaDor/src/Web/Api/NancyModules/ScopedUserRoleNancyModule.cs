/*
 * Registers the HTTP routes for scoped user roles on a module with mixed route scoping: load by
 * ID, a custom list query, and create, modify and delete. Each handler builds a descriptor through
 * chained calls. The write routes attach rule objects before the description, and the auth-cache
 * rule is attached last on every one of them.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ScopedUserRoleNancyModule : OctopusNancyModule
    {
        public ScopedUserRoleNancyModule() : base(RouteScoping.Mixed)
        {
            Get["/scopeduserroles/{id}"] = () =>
                this.Load<ScopedUserRole, ScopedUserRoleResource>()
                    .WithDescription("Gets a scoped user role by ID.");

            // Listing goes through a custom query responder rather than a generic index. Its link
            // template comes from the Template member of the scoped user role routes.
            Get["/scopeduserroles"] = () =>
                this.CustomQuery<ScopedUserRoleResource, ListScopedUserRoleResponder>()
                    .WithLinkTemplate<CustomQueryResponseDescriptor<ListScopedUserRoleResponder>, ScopedUserRoleRoutes>(r => r.Template)
                    .WithDescription("Lists the name and ID of all of the scoped user roles in the supplied Octopus Deploy Space. The results will be sorted by name.");

            Post["/scopeduserroles"] = () =>
                this.Create<ScopedUserRole, ScopedUserRoleResource>()
                    .WithRule(new UserRoleAppliedWithinCompatibleSpacePartitionRule())
                    .WithRule(new SpaceManagerCannotBeScopedRule())
                    .WithRule(new AuthCacheIsInvalidated())
                    .WithDescription("Creates a scoped user role.");

            // Modify carries one rule that create lacks, the last-space-manager guard for the
            // space manager team, on top of the same partition, scoping and auth-cache rules.
            Put["/scopeduserroles/{id}"] = () =>
                this.Modify<ScopedUserRole, ScopedUserRoleResource>()
                    .WithRule(new UserRoleAppliedWithinCompatibleSpacePartitionRule())
                    .WithRule(new CannotChangeLastSpaceManagerRoleOnSpaceManagerTeam())
                    .WithRule(new SpaceManagerCannotBeScopedRule())
                    .WithRule(new AuthCacheIsInvalidated())
                    .WithDescription("Modifies an existing scoped user role.");

            // Deletion uses the background delete helper and drops the partition and scoping
            // rules. It keeps only the last-space-manager guard and the auth-cache rule.
            Delete["/scopeduserroles/{id}"] = () =>
                this.DeleteOnBackground<ScopedUserRole, ScopedUserRoleResource>()
                    .WithRule(new CannotRemoveLastSpaceManagerUserRoleOnSpaceManagerTeam())
                    .WithRule(new AuthCacheIsInvalidated())
                    .WithDescription("Deletes an existing scoped user role.");
        }
    }
}
