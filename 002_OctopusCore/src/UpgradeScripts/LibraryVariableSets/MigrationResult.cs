/*
 * Builds the human-readable lines that report what the library variable set migration changed.
 * Each public factory picks a fixed phrase for one kind of change and passes it, with a team or
 * user role, to a private constructor. The constructor appends the entity's name and Id, so every
 * Description ends with '<Name> Id: <Id>'. The two constructors differ only in which entity type
 * they read.
 */
namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class MigrationResult
    {
        private MigrationResult(TeamForLvsMigration team, string description)
        {
            // Example: a team named Ops with Id Teams-7, given the team-created phrase, yields 'A
            // new team was created Ops Id: Teams-7'.
            Description = $"{description} {team.Name} Id: {team.Id}";
        }

        private MigrationResult(UserRoleForLvsMigration role, string description)
        {
            Description = $"{description} {role.Name} Id: {role.Id}";
        }

        public string Description { get; }

        private static string MakeLink(string text, string link)
        {
            return $"[{text}]({link})";
        }

        public static MigrationResult TeamWasCreated(TeamForLvsMigration team)
        {
            return new MigrationResult(team, "A new team was created");
        }

        public static MigrationResult TeamModified(TeamForLvsMigration team)
        {
            return new MigrationResult(team, "An existing team was modified");
        }

        public static MigrationResult UserRoleCreated(UserRoleForLvsMigration role)
        {
            return new MigrationResult(role, "A new role was created");
        }

        public static MigrationResult UserRoleModified(UserRoleForLvsMigration role)
        {
            return new MigrationResult(role, "An existing role was modified");
        }

        public static MigrationResult ScopedUserRoleMoved(TeamForLvsMigration team, SpaceForLvsMigration s)
        {
            return new MigrationResult(team, $"An existing scoped user role was moved to a new team as it was defining access in space '{s.Name}'");
        }

        public static MigrationResult ScopedUserRoleCreated(TeamForLvsMigration team)
        {
            return new MigrationResult(team, $"A new scoped user role scoped user role is created for team '{team.Id}'");
        }
    }
}
