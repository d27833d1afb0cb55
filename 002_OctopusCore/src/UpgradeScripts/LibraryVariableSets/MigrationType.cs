/*
 * Migration outcome categories; NotApplicable comes first as value 0, so an unset value reads as
 * NotApplicable.
 */
namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public enum MigrationType
    {
        NotApplicable,
        PermissionsAlreadyConsistent,
        JoinUnrestrictedLvsViewAndEditTeam,
        JoinUnrestrictedLvsViewTeam,
        JoinRestrictedLvsViewTeam,
        JoinRestrictedLvsViewAndEditTeam,
        RemoveFromLvsSur
    }
}
