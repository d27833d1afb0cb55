/*
 * Starts a step after the previous step or together with it.
 */
namespace Octopus.Core.Resources
{
    public enum DeploymentStepStartTrigger
    {
        StartAfterPrevious,
        StartWithPrevious
    }
}
