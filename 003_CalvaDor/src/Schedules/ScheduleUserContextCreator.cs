/*
 * Builds security principals for scheduled subscription processing, where no HTTP request exists.
 * A team principal is the system user with that one team's id. A user principal is the user with
 * every team they belong to, directly or through external security groups. Each load reads all
 * user roles and projects in one transaction to build the PermissionSet, and the Context methods
 * wrap the principal with null request fields.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using CalvaDor.Caching;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Permissions;
using CalvaDor.Schedules.EventNotifications;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Schedules
{
    public class ScheduleUserContextCreator : IScheduleUserContextCreator
    {
        private readonly IRelationalStore store;
        private readonly IEnumerable<IExternalGroupsChecker> groupCheckers;

        public ScheduleUserContextCreator(IRelationalStore store, IEnumerable<IExternalGroupsChecker> groupCheckers)
        {
            this.store = store;
            this.groupCheckers = groupCheckers;
        }
        
        /// <summary>
        /// Request, Parameters and Context are null because this context is built outside any web
        /// request.
        /// </summary>
        public ISpecialRuleContext LoadContextForTeam(Team team)
        {
            var principal = LoadPrincipalForTeam(team);

            return new SubscriptionSpecialRuleContext
            {
                Principal = principal,
                Request = null,
                Parameters = null,
                Context = null
            };
        }

        /// <summary>
        /// A single-element team list feeds both the PermissionSet and the principal's team ids, so
        /// the permission data here comes from this team alone.
        /// </summary>
        public Core.Model.Users.IOctopusPrincipalInternal LoadPrincipalForTeam(Team team)
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, nameof(ScheduleUserContextCreator)))
            {
                var teams = new List<Team> {team};

                var userRoles = transaction.Query<UserRole>().ToList();
                var projects = transaction.Query<Project>().ToList();

                var permissionSet = new PermissionSet(teams,
                    userRoles,
                    projects,
                    new AuthorizationRequestProvider(store, new OctopusCache()));

                return OctopusPrincipal.CreateFrom(User.SystemUser, teams.Select(t => t.Id).ToList(), null, permissionSet,
                            AuthenticationSourceDescriptor.None($"Subscription processing for teams"));
            }
        }

        public ISpecialRuleContext LoadContextForUser(User user)
        {
            var principal = LoadPrincipalForUser(user);

            return new SubscriptionSpecialRuleContext
            {
                Principal = principal,
                Request = null,
                Parameters = null,
                Context = null
            };
        }

        public Core.Model.Users.IOctopusPrincipalInternal LoadPrincipalForUser(User user)
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, nameof(ScheduleUserContextCreator)))
            {
                // Every team is loaded. The PermissionSet receives the full list, while the user's
                // own teams are picked out below.
                var allTeams = transaction.Query<Team>().ToList();

                var userRoles = transaction.Query<UserRole>().ToList();
                var projects = transaction.Query<Project>().ToList();

                var permissionSet = new PermissionSet(allTeams,
                    userRoles,
                    projects,
                    new AuthorizationRequestProvider(store, new OctopusCache()));

                // External groups are gathered before the team filter because team membership can
                // also come from them.
                var groups = GetExternalSecurityGroupsForUser(user);

                // A team is included when its member list holds the user's Id, or when any of its
                // external group Ids is in the user's group set. For example, groups {g1} match a
                // team whose ExternalSecurityGroups contain g1, even if MemberUserIds lacks the
                // user.
                return OctopusPrincipal.CreateFrom(user, 
                    allTeams.Where(t => t.MemberUserIds.Contains(user.Id) || groups.Overlaps(t.ExternalSecurityGroups.Select(z => z.Id))).Select(t => t.Id).ToList(), 
                    groups.ToList(), 
                    permissionSet,
                    AuthenticationSourceDescriptor.None($"Subscription processing for user"));
            }
        }

        /// <summary>
        /// Merges the group ids returned by each registered checker into one set, dropping
        /// duplicates. With no checkers the set is empty, and only direct membership counts.
        /// </summary>
        private HashSet<string> GetExternalSecurityGroupsForUser(User user)
        {
            return new HashSet<string>(groupCheckers.SelectMany(gc => gc.EnsureExternalSecurityGroupsAreUpToDate(user, true)));
        }
    }
}
