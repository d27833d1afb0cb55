/*
 * Three trigger actions, explicitly 0 to 2; AutoDeploy is the default.
 */
namespace Octopus.Core.UpgradeScripts.Helpers;

public enum TriggerActionType
{
    AutoDeploy = 0,
    DeployLatestRelease = 1,
    DeployNewRelease = 2
}
