/*
 * Domain event raised when a database maintenance run is cancelled, carrying the run's id.
 * ToApiEvent turns it into a DatabaseMaintenanceCancelledEvent message with the same id.
 */
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.MaintenanceOperations.Cancellation
{
    public class DatabaseMaintenanceCancelledDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public DatabaseMaintenanceId DatabaseMaintenanceId { get; }

        public DatabaseMaintenanceCancelledDomainEvent(DatabaseMaintenanceId databaseMaintenanceId)
        {
            DatabaseMaintenanceId = databaseMaintenanceId;
        }

        public IEvent ToApiEvent() => new DatabaseMaintenanceCancelledEvent(DatabaseMaintenanceId);
    }
}
