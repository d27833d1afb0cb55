/*
 * Finds the teams whose granted roles satisfy a permission test supplied by the caller. On first
 * use it reads every team, the scoped user roles of those teams, the user roles those refer to,
 * and all projects and tenants inside one transaction. From these it builds a permission set and a
 * single-purpose principal per team and caches the list. TeamsWhere then runs the caller's
 * predicate against each team's principal, so later data changes are not seen by the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using CalvaDor.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class TeamSuggester
    {
        readonly IOctopusRelationalStore store;
        readonly CalvaDor.Web.Infrastructure.Security.DocumentRestrictions.IPermissionScopes permissionScopes;
        readonly Lazy<List<(Team Team, IOctopusPrincipalInternal Principal)>> teamsWithPermissions;

        public TeamSuggester(IOctopusRelationalStore store, CalvaDor.Web.Infrastructure.Security.DocumentRestrictions.IPermissionScopes permissionScopes)
        {
            this.store = store;
            this.permissionScopes = permissionScopes;
            // Loading waits until the first TeamsWhere call and then runs once per instance;
            // Lazy's default mode also makes concurrent first callers share one load.
            this.teamsWithPermissions = new Lazy<List<(Team Team, IOctopusPrincipalInternal Principal)>>(LoadTeamPermissions);
        }

        private List<(Team Team, IOctopusPrincipalInternal Principal)> LoadTeamPermissions()
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, "TeamSuggester"))
            {
                // Teams are read through the system context, and the roles, projects and tenants
                // through an executor acting as a user with all permissions.
                var adminExecutor = transaction.IncludeSystemContext();
                var allUsersExecutor = adminExecutor.AsUserWithAllPermissions(null);
                
                var teams = adminExecutor.ApplyChecksToResultsOnly().Query<Team>().ToList();
                var teamIds = teams.Select(t => t.Id).ToArray();

                // Only roles of the loaded teams are fetched, and user roles are narrowed to the
                // distinct Ids those scoped roles reference.
                var allScopedUserRoles = allUsersExecutor.Query<ScopedUserRole>().Where(sur => teamIds.Contains(sur.TeamId)).ToList();
                var allUserRoleIds = allScopedUserRoles.Select(sur => sur.UserRoleId).Distinct().ToArray();
                var allUserRoles = allUsersExecutor.Query<UserRole>().Where(ur => allUserRoleIds.Contains(ur.Id)).ToList();
                var allProjects = allUsersExecutor.Query<Project>().ToList();
                var allTenants = allUsersExecutor.Query<Tenant>().ToList();
                
                // Indexing a lookup with a team that has no scoped roles yields an empty sequence,
                // so such a team still gets a principal, just one with no grants.
                var lookupTable = allScopedUserRoles.ToLookup(sur => sur.TeamId, sur => sur);

                return teams
                    .Select(team =>
                    {
                        // Every team shares the same user role, project and tenant lists, and only
                        // its own scoped roles differ.
                        var permissions = new AllPartitionsPermissionSet(lookupTable[team.Id], allUserRoles, allProjects, allTenants, permissionScopes);
                        IOctopusPrincipalInternal p = OctopusPrincipal.CreateSinglePurpose(
                            $"Represents permissions provided by team {team.Id}",
                            permissions);
                        return (team, p);
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// The predicate runs each time the result is enumerated, and teams come back in the order
        /// they were loaded.
        /// </summary>
        public IEnumerable<Team> TeamsWhere(Func<IOctopusPrincipalInternal, bool> teamHasRequiredPermissions)
        {
            return teamsWithPermissions.Value
                .Where(tuple => teamHasRequiredPermissions(tuple.Principal))
                .Select(t => t.Team);
        }
    }
}
