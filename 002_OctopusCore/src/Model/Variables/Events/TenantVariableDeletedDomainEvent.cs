/*
 * Domain event for a removed tenant variable. Unlike the added event, its API form carries the
 * tenant Id as well as the variable Id, and it publishes to NServiceBus.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.VariableSets.Events;

namespace Octopus.Core.Model.Variables.Events
{
    public class TenantVariableDeletedDomainEvent: IDomainEvent, IMapToApiEvent
    {
        public TenantVariableDeletedDomainEvent(TenantVariable tenantVariable)
        {
            TenantVariable = tenantVariable;
        }

        public TenantVariable TenantVariable { get; }

        public IEvent ToApiEvent() => new TenantVariableDeletedEvent(this.TenantVariable.Id, this.TenantVariable.TenantId);

        public MessageDestination PublishTo()
        {
            return MessageDestination.NServiceBus;
        }
    }
}
