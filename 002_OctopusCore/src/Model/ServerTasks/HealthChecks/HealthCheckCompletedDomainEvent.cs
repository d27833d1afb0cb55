/*
 * Domain event carrying the server task of a finished health check, readable but not replaceable
 * after construction.
 */
using Octopus.Core.Infrastructure.DomainEvents;

namespace Octopus.Core.Model.ServerTasks.HealthChecks
{
    public class HealthCheckCompletedDomainEvent : IDomainEvent
    {
        public HealthCheckCompletedDomainEvent(ServerTask healthCheck)
        {
            HealthCheck = healthCheck;
        }

        public ServerTask HealthCheck { get; }
    }
}
