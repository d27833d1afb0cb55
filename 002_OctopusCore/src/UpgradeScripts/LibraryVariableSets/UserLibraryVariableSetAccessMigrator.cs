/*
 * Decides which RequiredMigration one user's library variable set permissions call for in one
 * space. The checks run in a fixed order: view or edit on library variable sets, then environment
 * view in the space, then whether that environment view is unrestricted. The first outcome that
 * applies wins. The no-view and scoped outcomes are handed to NoEnvironmentViewMigration and
 * ScopedEnvironmentMigration, and the unrestricted outcome is settled here.
 */
using System.Collections.Generic;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    /// <summary>
    /// Picks the decision maker for one user: no library variable set access needs nothing, access
    /// without environment view loses it, access beside unrestricted environment view joins an
    /// unrestricted team, and access beside scoped environment view is matched to that scoping.
    /// </summary>
    public class UserLibraryVariableSetAccessMigrator : IDetermineMigration
    {
        readonly UserAccessEvaluator user;
        readonly SpaceForLvsMigration space;

        UserLibraryVariableSetAccessMigrator(UserAccessEvaluator user, SpaceForLvsMigration space)
        {
            this.user = user;
            this.space = space;
        }

        /// <summary>
        /// Instances are created only through Load, because the constructor is private.
        /// </summary>
        public static IDetermineMigration Load(UserAccessEvaluator user, ExistingData existingData, SpaceForLvsMigration space)
            => new UserLibraryVariableSetAccessMigrator(user, space);

        public IEnumerable<RequiredMigration> DetermineMigrations()
        {
            var hasLvsView = user.HasPermission(space, PermissionForLvsMigration.LibraryVariableSetView);
            var hasLvsEdit = user.HasPermission(space, PermissionForLvsMigration.LibraryVariableSetEdit);

            // Either permission counts, so a user with edit but no view still goes on to the
            // checks below.
            if (!hasLvsView && !hasLvsEdit)
                return new[] { RequiredMigration.NotApplicableForUser(user) };

            if (!user.HasPermission(space, PermissionForLvsMigration.EnvironmentView))
                return NoEnvironmentViewMigration.Setup(user, space).DetermineMigrations();

            // This check takes no space, so unrestricted environment view is judged from the user
            // alone.
            if (user.HasUnrestrictedPermission(PermissionForLvsMigration.EnvironmentView))
                return new[] { UnrestrictedEnvironmentView(hasLvsEdit) };

            return ScopedEnvironmentMigration.Setup(user, space).DetermineMigrations();
        }

        RequiredMigration UnrestrictedEnvironmentView(bool hasLvsEdit)
        {
            var lvsViewUnrestricted = user.HasUnrestrictedPermission(PermissionForLvsMigration.LibraryVariableSetView);
            // Without edit there is nothing to widen on the edit side, so it counts as met. For
            // example, unrestricted view with no edit gives PermissionsAlreadyConsistent.
            var lvsEditUnrestricted = !hasLvsEdit || user.HasUnrestrictedPermission(PermissionForLvsMigration.LibraryVariableSetEdit);

            if (lvsViewUnrestricted && lvsEditUnrestricted)
                return RequiredMigration.PermissionsAlreadyConsistent(user);

            // The teams that gave the user environment view in this space go with whichever team
            // join is chosen below.
            var sourceTeamIds = user.FlattenedSourceTeamIdsForPermission(space, PermissionForLvsMigration.EnvironmentView);
            return hasLvsEdit
                ? RequiredMigration.JoinUnrestrictedLvsViewAndEditTeam(user, sourceTeamIds)
                : RequiredMigration.JoinUnrestrictedLvsViewTeam(user, sourceTeamIds);
        }
    }
}
