/*
 * Staged interfaces forcing team migration order: other spaces first, then other access here, then
 * removing source team users, then results.
 */
namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    interface ITeamMigrationHandleOtherSpacesFirst
    {
        ITeamMigrationReadyForThisSpace PreserveAllAccessInOtherSpaces();
    }

    interface ITeamMigrationReadyForThisSpace
    {
        ITeamMigrationOtherAccessIsPreserved PreserveOtherTypesOfAccessInThisSpace();
    }

    interface ITeamMigrationOtherAccessIsPreserved
    {
        ITeamMigrationComplete RemoveUsersFromSourceTeamsInThisSpace();
    }
}
