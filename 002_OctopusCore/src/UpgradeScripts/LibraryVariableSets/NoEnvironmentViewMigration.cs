/*
 * Decides, for one user in one space, which scoped user roles granting library variable set access
 * must be dropped. Setup collects the user's scoped user roles in the space that contain
 * LibraryVariableSetView or LibraryVariableSetEdit. DetermineMigrations turns that set into
 * decisions. Instances are only built through Setup.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    internal class NoEnvironmentViewMigration : IDetermineMigration
    {
        private readonly SpaceForLvsMigration space;
        private readonly UserAccessEvaluator user;
        private readonly HashSet<ScopedUserRoleForLvsMigration> lvsScopedUserRoles;

        private NoEnvironmentViewMigration(SpaceForLvsMigration space, UserAccessEvaluator user, HashSet<ScopedUserRoleForLvsMigration> lvsScopedUserRoles)
        {
            this.space = space;
            this.user = user;
            this.lvsScopedUserRoles = lvsScopedUserRoles;
        }

        public static IDetermineMigration Setup(UserAccessEvaluator user, SpaceForLvsMigration space)
        {
            var viewPermission = user.GetScopedUserRolesContainingPermission(space, PermissionForLvsMigration.LibraryVariableSetView);
            // A role found by both queries is kept once, as judged by the type's equality, so it
            // produces a single removal decision.
            var lvsScopedUserRoles = new HashSet<ScopedUserRoleForLvsMigration>(user.GetScopedUserRolesContainingPermission(space, PermissionForLvsMigration.LibraryVariableSetEdit).Union(viewPermission));

            return new NoEnvironmentViewMigration(space, user, lvsScopedUserRoles);
        }

        public IEnumerable<RequiredMigration> DetermineMigrations()
        {
            // Iterator: yields one removal per collected role, or exactly one NotApplicable entry
            // when none was found, so the result is never empty.
            if (lvsScopedUserRoles.Any())
            {
                foreach (var lvsScopedUserRole in lvsScopedUserRoles)
                {
                    yield return RequiredMigration.RemoveFromLvsSur(user, lvsScopedUserRole);
                }
            }
            else
            {
                yield return RequiredMigration.NotApplicableForUser(user);
            }
        }
    }
}
