/*
 * Trigger action that reports type AutoDeploy, with a redeploy flag that defaults to false.
 */
namespace Octopus.Core.Resources.Triggers
{
    public class AutoDeployActionResource : TriggerActionResource
    {
        public override TriggerActionType ActionType => TriggerActionType.AutoDeploy;
        public bool ShouldRedeployWhenMachineHasBeenDeployedTo { get; set; } = false;
    }
}
