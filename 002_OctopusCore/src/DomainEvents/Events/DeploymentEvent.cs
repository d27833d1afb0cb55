/*
 * Mutable event pairing a deployment with what happened to it.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.DomainEvents.Events
{
    public class DeploymentEvent : DomainEvent
    {
        public DeploymentEventType EventType { get; set; }
        public Deployment Deployment { get; set; }
    }
}
