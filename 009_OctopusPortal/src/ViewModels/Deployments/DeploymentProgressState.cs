/*
 * Lists the states a deployment's progress can be in, including cancel and pause states.
 */
namespace Octopus.Portal.ViewModels.Deployments
{
    public enum DeploymentProgressState
    {
        Pending,
        Running,
        Success,
        Failed,
        Skipped,
        CancelPending,
        Canceled,
        Paused,
    }
}
