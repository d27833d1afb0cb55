/*
 * Actions a trigger can take; AutoDeploy is 0 and so the default.
 */
namespace Octopus.Core.Resources.Triggers;

public enum TriggerActionType
{
    AutoDeploy,
    DeployLatestRelease,
    DeployNewRelease,
    DeployLatestReleaseToEnvironment,
    RunRunbook,
    CreateRelease
}
