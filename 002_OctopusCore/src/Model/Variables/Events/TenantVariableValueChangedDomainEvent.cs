/*
 * Domain event for a tenant variable whose value changed, holding the variable with its old and
 * new values. The API event it maps to carries only the variable and tenant Ids, not the values.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.VariableSets.Events;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables.Events
{
    public class TenantVariableValueChangedDomainEvent: IDomainEvent, IMapToApiEvent
    {
        public TenantVariableValueChangedDomainEvent(TenantVariable tenantVariable, PropertyValue oldValue)
        {
            TenantVariable = tenantVariable;
            OldValue = oldValue;
            // Read when the event is built, so the event must be created after the new value is
            // set on the variable.
            NewValue = tenantVariable.Value;
        }

        public TenantVariable TenantVariable { get; }
        public PropertyValue OldValue { get; }
        public PropertyValue NewValue { get; }

        public IEvent ToApiEvent() => new TenantVariableValueChangedEvent(this.TenantVariable.Id, this.TenantVariable.TenantId);

        public MessageDestination PublishTo()
        {
            return MessageDestination.NServiceBus;
        }
    }
}
