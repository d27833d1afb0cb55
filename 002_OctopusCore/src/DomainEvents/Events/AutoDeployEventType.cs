/*
 * Outcome of an auto-deploy trigger: it either succeeded or was blocked.
 */
namespace Octopus.Core.DomainEvents.Events
{
    public enum AutoDeployEventType
    {
        AutoDeployTriggerSucceeded,
        AutoDeployTriggerBlocked
    }
}
