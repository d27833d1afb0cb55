/*
 * Domain event raised when a tenant variable is added. It keeps the variable, maps to an API event
 * with only the variable's Id, and names NServiceBus as its destination.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.VariableSets.Events;

namespace Octopus.Core.Model.Variables.Events
{
    public class TenantVariableAddedDomainEvent: IDomainEvent, IMapToApiEvent
    {
        public TenantVariableAddedDomainEvent(TenantVariable tenantVariable)
        {
            TenantVariable = tenantVariable;
        }

        public TenantVariable TenantVariable { get; }

        public IEvent ToApiEvent() => new TenantVariableAddedEvent(this.TenantVariable.Id);

        public MessageDestination PublishTo()
        {
            return MessageDestination.NServiceBus;
        }
    }
}
