/*
 * A domain event raised by TimePasses that hands the whole task to its handlers.
 */
namespace Octopus.Core.Model.ProjectAndTenantConnections
{
    public class ConnectProjectToTenantsTaskTimePassedDomainEvent : IDomainEvent
    {
        public ConnectProjectToTenantsTaskTimePassedDomainEvent(ConnectProjectToTenantsTask task)
        {
            Task = task;
        }

        public ConnectProjectToTenantsTask Task { get; }
    }
}
