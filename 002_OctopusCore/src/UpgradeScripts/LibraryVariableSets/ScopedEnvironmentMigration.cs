/*
 * Works out what a user's library variable set access must become, by comparing the environments
 * its view and edit permissions reach with those environment view reaches. Setup gathers every set
 * and role list from a UserAccessEvaluator once. DetermineMigrations then lazily yields one of
 * three outcomes: already consistent, join a restricted team, or, for wider access, removal from
 * roles outside the environment scope followed by an optional team join. Every check reads these
 * same fields, so results depend only on the state captured at Setup.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    internal class ScopedEnvironmentMigration : IDetermineMigration
    {
        readonly SpaceForLvsMigration space;
        readonly UserAccessEvaluator user;
        /// <summary>
        /// True when either library variable set permission is held without restriction. This makes
        /// both the exact-match and the subset checks fail, which sends the user down the superset
        /// path.
        /// </summary>
        readonly bool unrestrictedLvs;
        readonly ScopedUserRoleForLvsMigration[] lvsViewSurs;
        readonly ScopedUserRoleForLvsMigration[] lvsEditSurs;
        readonly HashSet<string> lvsViewEnvironments;
        readonly HashSet<string> lvsEditEnvironments;
        /// <summary>
        /// Environments the user can see through environment view; every library variable set scope
        /// is measured against this set.
        /// </summary>
        readonly HashSet<string> environmentBasedAccessAsItWas;
        readonly HashSet<string> sourceTeamIds;

        ScopedEnvironmentMigration(
            SpaceForLvsMigration space,
            UserAccessEvaluator user,
            bool unrestrictedLvs,
            ScopedUserRoleForLvsMigration[] lvsViewSurs,
            ScopedUserRoleForLvsMigration[] lvsEditSurs,
            HashSet<string> lvsViewEnvironments,
            HashSet<string> lvsEditEnvironments,
            HashSet<string> environmentBasedAccess,
            HashSet<string> sourceTeamIds)
        {
            this.space = space;
            this.user = user;
            this.unrestrictedLvs = unrestrictedLvs;
            this.lvsViewSurs = lvsViewSurs;
            this.lvsEditSurs = lvsEditSurs;
            this.lvsViewEnvironments = lvsViewEnvironments;
            this.lvsEditEnvironments = lvsEditEnvironments;
            this.environmentBasedAccessAsItWas = environmentBasedAccess;
            this.sourceTeamIds = sourceTeamIds;
        }

        public static IDetermineMigration Setup(UserAccessEvaluator user, SpaceForLvsMigration space)
        {
            var hasUnrestrictedLvsAccess = user.HasUnrestrictedPermission(PermissionForLvsMigration.LibraryVariableSetView) ||
                                           user.HasUnrestrictedPermission(PermissionForLvsMigration.LibraryVariableSetEdit);

            var lvsViewSurs = user.GetScopedUserRolesContainingPermission(space, PermissionForLvsMigration.LibraryVariableSetView);
            var lvsEditSurs = user.GetScopedUserRolesContainingPermission(space, PermissionForLvsMigration.LibraryVariableSetEdit);

            var lvsViewEnvironments = user.FlattenedEnvironmentScopingForPermission(space, PermissionForLvsMigration.LibraryVariableSetView);
            var lvsEditEnvironments = user.FlattenedEnvironmentScopingForPermission(space, PermissionForLvsMigration.LibraryVariableSetEdit);

            var environmentViewAccess = user.FlattenedEnvironmentScopingForPermission(space, PermissionForLvsMigration.EnvironmentView);
            var sourceTeamIds = user.FlattenedSourceTeamIdsForPermission(space, PermissionForLvsMigration.EnvironmentView);

            return new ScopedEnvironmentMigration(
                space,
                user,
                hasUnrestrictedLvsAccess,
                lvsViewSurs,
                lvsEditSurs,
                lvsViewEnvironments,
                lvsEditEnvironments,
                environmentViewAccess,
                sourceTeamIds);
        }

        public IEnumerable<RequiredMigration> DetermineMigrations()
        {
            // Consistency needs both matching environment sets and no tenant scoping; a match that
            // has tenant scoping falls through to the subset check.
            if (IsAccessGrantedByLvsViewAndEditAnExactMatchToThatGrantedViaEnvironmentView() && TenantScopingIsNotPresent())
            {
                yield return RequiredMigration.PermissionsAlreadyConsistent(user);
            }
            else if (IsAccessGrantedByLvsPermissionsSubsetOfEnvironmentView())
            {
                // Edit access is carried over only when the edit permission reaches at least one
                // environment.
                yield return lvsEditEnvironments.Any()
                    ? RequiredMigration.JoinRestrictedLvsViewAndEditTeam(user, environmentBasedAccessAsItWas, sourceTeamIds)
                    : RequiredMigration.JoinRestrictedLvsViewTeam(user, environmentBasedAccessAsItWas, sourceTeamIds);
            }
            else
            {
                foreach (var required in SuperSetScenario())
                {
                    yield return required;
                }
            }
        }

        bool IsAccessGrantedByLvsViewAndEditAnExactMatchToThatGrantedViaEnvironmentView()
        {
            if (unrestrictedLvs)
            {
                return false;
            }

            // SetEquals treats two empty sets as equal, so a user with no scoped view environments
            // and no environment view access still matches here.
            var isLvsViewSame = lvsViewEnvironments.SetEquals(environmentBasedAccessAsItWas);

            // With no edit environments, only view is compared. For example, view {E1,E2} against
            // environment access {E1,E2} is an exact match.
            if (!lvsEditEnvironments.Any())
            {
                return isLvsViewSame;
            }

            return isLvsViewSame && lvsEditEnvironments.SetEquals(environmentBasedAccessAsItWas);
        }

        bool IsAccessGrantedByLvsPermissionsSubsetOfEnvironmentView()
        {
            if (unrestrictedLvs)
            {
                return false;
            }

            // View must reach at least one environment. IsSubsetOf also holds for equal sets, so
            // view {E1} with access {E1,E2} qualifies.
            var lvsViewSubset = lvsViewEnvironments.Any() && lvsViewEnvironments.IsSubsetOf(environmentBasedAccessAsItWas);

            if (!lvsEditEnvironments.Any())
            {
                return lvsViewSubset;
            }

            return lvsViewSubset && lvsEditEnvironments.IsSubsetOf(environmentBasedAccessAsItWas);
        }

        bool TenantScopingIsNotPresent()
        {
            var viewUnscopedOnTenant = user.HasPermissionUnscopedOnTenant(PermissionForLvsMigration.LibraryVariableSetView);

            // Edit tenant scoping is checked only when the user holds edit in this space at all.
            if (!user.HasPermission(space, PermissionForLvsMigration.LibraryVariableSetEdit))
            {
                return viewUnscopedOnTenant;
            }

            return viewUnscopedOnTenant && user.HasPermissionUnscopedOnTenant(PermissionForLvsMigration.LibraryVariableSetEdit);
        }

        IEnumerable<RequiredMigration> SuperSetScenario()
        {
            // Roles whose scope is not inside environment access are removed. The set and Union
            // produce one removal for a role object found in both lists.
            var remainingSurs = new HashSet<ScopedUserRoleForLvsMigration>(lvsViewSurs.Where(NotWithinEnvironmentScopes)
                .Union(lvsEditSurs.Where(NotWithinEnvironmentScopes)));

            foreach (var sur in remainingSurs)
            {
                yield return RequiredMigration.RemoveFromLvsSur(user, sur);
            }

            // Both flags are true when every role in their list lies outside environment access,
            // so all of those roles were just removed. An empty list also gives true, which is why
            // Any() is checked below.
            var everyLvsViewSurWithinEnvironmentScopes = lvsViewSurs.All(NotWithinEnvironmentScopes);
            var everyLvsEditSurWithinEnvironmentScopes = lvsEditSurs.All(NotWithinEnvironmentScopes);

            // Edit takes precedence: if every edit role was removed, the user joins the
            // view-and-edit team; otherwise the view-only team is considered.
            if (lvsEditSurs.Any() && everyLvsEditSurWithinEnvironmentScopes)
            {
                yield return RequiredMigration.JoinRestrictedLvsViewAndEditTeam(user, environmentBasedAccessAsItWas, sourceTeamIds);
            }
            else if (lvsViewSurs.Any() && everyLvsViewSurWithinEnvironmentScopes)
            {
                yield return RequiredMigration.JoinRestrictedLvsViewTeam(user, environmentBasedAccessAsItWas, sourceTeamIds);
            }
        }

        bool NotWithinEnvironmentScopes(ScopedUserRoleForLvsMigration sur)
        {
            return !WithinEnvironmentScopes(sur);
        }

        bool WithinEnvironmentScopes(ScopedUserRoleForLvsMigration sur)
        {
            // A role with no environments, or with any tenant, never counts as within, so the
            // superset path always removes it.
            return sur.EnvironmentIds.Any() && sur.EnvironmentIds.IsSubsetOf(environmentBasedAccessAsItWas) && sur.TenantIds.None();
        }
    }
}
