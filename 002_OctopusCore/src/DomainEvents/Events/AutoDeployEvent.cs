/*
 * Immutable event holding the auto-deploy outcome type, the item it concerns and free-text
 * details, all set only through the constructor.
 */
using Octopus.Core.Model.AutoDeploy;

namespace Octopus.Core.DomainEvents.Events
{
    public class AutoDeployEvent : DomainEvent
    {
        public AutoDeployEventType EventType { get; }
        public AutoDeployItem AutoDeployItem { get; }
        public string Details { get; }

        public AutoDeployEvent(AutoDeployEventType type, AutoDeployItem item, string details)
        {
            EventType = type;
            AutoDeployItem = item;
            Details = details;
        }
    }
}
