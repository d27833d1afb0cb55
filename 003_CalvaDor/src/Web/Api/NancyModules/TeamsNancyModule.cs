/*
 * Registers team routes, mapping Team models to TeamResource for loading, paged and full listing,
 * scoped user role lookup, creation, modification and background deletion. The injected ILog is
 * passed only to the rule that checks member edits. Every route that writes a team, whether by
 * create, modify or delete, attaches AuthCacheIsInvalidated.
 */
using Octopus.Diagnostics;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class TeamsNancyModule : OctopusNancyModule
    {
        /// <summary>
        /// Nancy builds modules through its container, and the container supplies the ILog
        /// argument.
        /// </summary>
        public TeamsNancyModule(ILog log) : base(RouteScoping.Mixed)
        {
            Get["/teams/{id}"] = _ => Load<Core.Model.Users.Team, Core.Resources.TeamResource>()
                .WithDescription("Gets a team by ID.");

            // Paging uses the shared default size, unlike the fixed 30 of the tag set index, and
            // the string argument makes Name the sort field.
            Get["/teams"] = _ => Index<Core.Model.Users.Team, Core.Resources.TeamResource>("Name")
                .WithDescription("Lists all of the teams in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                .WithDefaultItemsPerPage()
                .WithRule(new SearchByPartialNameRule())
                .WithLinkTemplate<IndexResponseDescriptor<Core.Model.Users.Team, Core.Resources.TeamResource>, TeamRoutes>(r => r.Index);

            Get["/teams/all"] = _ => ListAll<Core.Model.Users.Team, Core.Resources.TeamResource>("Name")
                .WithDescription("Lists the name and ID of all of the teams in the supplied Octopus Deploy Space. The results will be sorted by name.");
            
            // The id capture selects the team whose scoped user roles ListScopedUserRoleResponder
            // returns, with links built from TeamRoutes.GetScopedUserRoles.
            Get["/teams/{id}/scopeduserroles"] = _ => CustomQuery<Core.Resources.ScopedUserRoleResource, ListScopedUserRoleResponder>()
                .WithLinkTemplate<CustomQueryResponseDescriptor<ListScopedUserRoleResponder>, TeamRoutes>(r => r.GetScopedUserRoles)
                .WithDescription("Lists the name and ID of all of the teams in the supplied Octopus Deploy Space. The results will be sorted by name.");

            Post["/teams"] = _ => Create<Core.Model.Users.Team, Core.Resources.TeamResource>()
                .WithDescription("Creates a team.")
                .WithRule(new AuthCacheIsInvalidated());

            // Four rules are attached: one for renaming, cache invalidation, member edits (the
            // only one given the log), and role edits.
            Put["/teams/{id}"] = _ => Modify<Core.Model.Users.Team, Core.Resources.TeamResource>()
                .WithDescription("Modifies an existing team. The Everyone team is treated as a special case and its members and external groups may not be changed.")
                .WithRule(new TeamMustBeRenameableRule())
                .WithRule(new AuthCacheIsInvalidated())
                .WithRule(new TeamMembersMustBeEditableRule(log))
                .WithRule(new TeamRolesMustBeEditableRule());

            // Deletion runs through the background helper and, like create and modify, attaches
            // AuthCacheIsInvalidated.
            Delete["/teams/{id}"] = _ => DeleteOnBackground<Core.Model.Users.Team, Core.Resources.TeamResource>()
                .WithDescription("Deletes an existing team.")
                .WithRule(new AuthCacheIsInvalidated());
        }
    }
}
