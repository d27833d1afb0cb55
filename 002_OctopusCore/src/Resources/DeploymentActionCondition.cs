/*
 * Conditions an action may run on: success, a variable, or failure.
 */
namespace Octopus.Core.Resources
{
    public enum DeploymentActionCondition
    {
        Success,
        Variable,
        Failure
    }
}
