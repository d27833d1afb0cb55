/*
 * Final outcome of a deployment; Failed is first, so a zero value reads as Failed.
 */
namespace Octopus.Core.Model.Projects.DeploymentCompletions;

public enum DeploymentCompletionState
{
    Failed,
    Canceled,
    Success,
    TimedOut
}
