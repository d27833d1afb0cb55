/*
 * Lists the progress states of a deployment: pending, running, or one of three outcomes.
 */
namespace Octopus.Portal.Models.Deployments
{
    public enum DeploymentProgressState
    {
        Pending,
        Running,
        Success,
        Failed,
        Skipped
    }
}
