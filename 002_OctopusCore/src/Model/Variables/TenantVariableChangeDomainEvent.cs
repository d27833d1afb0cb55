/*
 * Three domain events describe a tenant variable being added, having its value changed, or being
 * deleted, and each one carries the variable itself.
 */
using Octopus.Core.Persistence.Auditing;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables
{
    public class TenantVariableValueChangedDomainEvent: IDomainEvent
    {
        public TenantVariableValueChangedDomainEvent(TenantVariable tenantVariable, PropertyValue oldValue)
        {
            TenantVariable = tenantVariable;
            OldValue = oldValue;
            // NewValue is read once, at construction. Reassigning tenantVariable.Value afterwards
            // does not change it, and a null tenantVariable throws here.
            NewValue = tenantVariable.Value;
        }

        public TenantVariable TenantVariable { get; }

        public PropertyValue OldValue { get; }

        public PropertyValue NewValue { get; }
    }
}

namespace Octopus.Core.Model.Variables
{
    public class TenantVariableAddedDomainEvent: IDomainEvent
    {
        public TenantVariableAddedDomainEvent(TenantVariable tenantVariable)
        {
            TenantVariable = tenantVariable;
        }

        public TenantVariable TenantVariable { get; }
    }
}

namespace Octopus.Core.Model.Variables
{
    public class TenantVariableDeletedDomainEvent: IDomainEvent
    {
        public TenantVariableDeletedDomainEvent(TenantVariable tenantVariable)
        {
            TenantVariable = tenantVariable;
        }

        public TenantVariable TenantVariable { get; }
    }
}
