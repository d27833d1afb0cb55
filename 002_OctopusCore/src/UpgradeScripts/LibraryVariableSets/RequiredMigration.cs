/*
 * Records one per-user decision about how library variable set access must change, plus helpers
 * for filtering and reading lists of decisions. Each static factory fills MigrationType and
 * Message, and only the fields its kind needs. The Join* kinds carry the source team Ids, and the
 * two restricted Join* kinds also carry environment Ids. RemoveFromLvsSur carries the scoped user
 * role to remove. Fields a kind does not set stay null. The constructor is private, so decisions
 * come only from these factories.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class RequiredMigration
    {
        private RequiredMigration(UserAccessEvaluator user)
        {
            UserAccessEvaluator = user;
        }

        public MigrationType MigrationType { get; private set; }
        public ScopedUserRoleForLvsMigration ScopedUserRole { get; private set; }
        public string Message { get; private set; }

        public UserAccessEvaluator UserAccessEvaluator { get; }
        /// <summary>
        /// Set only by the restricted Join* factories; readers such as
        /// SelectUserAndEnvironmentPairs get null for every other kind.
        /// </summary>
        public ReferenceCollection RequiredEnvironmentScoping { get; set; }
        /// <summary>
        /// Ids of the teams the user's current access came from; restricted team creation reads it
        /// to find the source teams whose security groups it copies.
        /// </summary>
        public ReferenceCollection SourceTeamIds { get; set; }

        public static RequiredMigration NotApplicableForUser(UserAccessEvaluator user)
        {
            return new RequiredMigration(user)
            {
                MigrationType = MigrationType.NotApplicable,
                Message = $"{user.NameAndId} did not have the combination of EnvironmentView and either LVS view or Edit"
            };
        }

        public static RequiredMigration PermissionsAlreadyConsistent(UserAccessEvaluator user)
        {
            return new RequiredMigration(user)
            {
                MigrationType = MigrationType.PermissionsAlreadyConsistent,
                Message = $"{user.NameAndId} permissions before and after change to scoping support on LibraryVariableSet are consistent"
            };
        }

        /// <summary>
        /// Unrestricted joins set SourceTeamIds but no environment scoping, so
        /// RequiredEnvironmentScoping stays null for them.
        /// </summary>
        public static RequiredMigration JoinUnrestrictedLvsViewTeam(UserAccessEvaluator user, HashSet<string> sourceTeamIds)
        {
            return new RequiredMigration(user)
            {
                MigrationType = MigrationType.JoinUnrestrictedLvsViewTeam,
                SourceTeamIds = new ReferenceCollection(sourceTeamIds),
                Message = $"{user.NameAndId} will be added to a team with unrestricted LibraryVariableSetView"
            };
        }

        public static RequiredMigration JoinUnrestrictedLvsViewAndEditTeam(UserAccessEvaluator user, HashSet<string> sourceTeamIds)
        {
            return new RequiredMigration(user)
            {
                MigrationType = MigrationType.JoinUnrestrictedLvsViewAndEditTeam,
                SourceTeamIds = new ReferenceCollection(sourceTeamIds),
                Message = $"{user.NameAndId} will be added to a team with unrestricted LibraryVariableSetView and LibraryVariableSetEdit"
            };
        }

        /// <summary>
        /// Example: a user who had view access limited to environments A and B gets
        /// RequiredEnvironmentScoping {A, B}. RestrictedLibraryVariableSetMigrations later groups
        /// users by this set.
        /// </summary>
        public static RequiredMigration JoinRestrictedLvsViewTeam(UserAccessEvaluator user, HashSet<string> environmentIds, HashSet<string> sourceTeamIds)
        {
            return new RequiredMigration(user)
            {
                MigrationType = MigrationType.JoinRestrictedLvsViewTeam,
                RequiredEnvironmentScoping = new ReferenceCollection(environmentIds),
                SourceTeamIds = new ReferenceCollection(sourceTeamIds),
                Message = $"{user.NameAndId} will be added to a team with scoped LibraryVariableSetView"
            };
        }

        public static RequiredMigration JoinRestrictedLvsViewAndEditTeam(UserAccessEvaluator user, HashSet<string> environmentIds, HashSet<string> sourceTeamIds)
        {
            return new RequiredMigration(user)
            {
                MigrationType = MigrationType.JoinRestrictedLvsViewAndEditTeam,
                RequiredEnvironmentScoping = new ReferenceCollection(environmentIds),
                SourceTeamIds = new ReferenceCollection(sourceTeamIds),
                Message = $"{user.NameAndId} will be added to a team with scoped LibraryVariableSetView and LibraryVariableSetEdit"
            };
        }

        public static RequiredMigration RemoveFromLvsSur(UserAccessEvaluator user, ScopedUserRoleForLvsMigration sur)
        {
            return new RequiredMigration(user)
            {
                MigrationType = MigrationType.RemoveFromLvsSur,
                ScopedUserRole = sur,
                Message = $"{user.NameAndId} will be removed from a ScopedUserRole to support access consistency"
            };
        }
    }
    public static class RequiredMigrationExtensionMethods
    {
        /// <summary>
        /// Returns a new list of the decisions whose MigrationType equals the given one, in input
        /// order; an empty input or no match gives an empty list.
        /// </summary>
        public static List<RequiredMigration> Are(this IEnumerable<RequiredMigration> set, MigrationType migrationType)
        {
            return set.Where(x => x.MigrationType == migrationType).ToList();
        }

        /// <summary>
        /// Pairs each decision's user with its environment scoping, in input order. Meant for
        /// restricted decisions, since any other kind pairs the user with null.
        /// </summary>
        public static IReadOnlyCollection<(UserForLvsMigration User, ReferenceCollection Environment)> SelectUserAndEnvironmentPairs(this IEnumerable<RequiredMigration> set)
        {
            return set.Select(x => (x.UserAccessEvaluator.User, x.RequiredEnvironmentScoping)).ToList();
        }
    }
}
