/*
 * Outcomes of an auto-deploy trigger: succeeded or blocked.
 */
namespace Octopus.Core.DomainEvents.MessageContracts.Events
{
    public enum AutoDeployEventType
    {
        AutoDeployTriggerSucceeded,
        AutoDeployTriggerBlocked
    }
}
