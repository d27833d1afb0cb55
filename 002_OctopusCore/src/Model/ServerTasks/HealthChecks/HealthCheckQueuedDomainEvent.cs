/*
 * Domain event that carries the queued health-check server task to IDomainEvent handlers.
 */
using Octopus.Core.Infrastructure.DomainEvents;

namespace Octopus.Core.Model.ServerTasks.HealthChecks
{
    public class HealthCheckQueuedDomainEvent(HealthCheckServerTask healthCheck) : IDomainEvent
    {
        public HealthCheckServerTask HealthCheck { get; } = healthCheck;
    }
}
