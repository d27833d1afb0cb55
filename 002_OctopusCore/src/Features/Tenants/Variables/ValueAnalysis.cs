/*
 * Compares a posted tenant variable's value with the stored one, reading a sensitive post from its
 * new value and a plain post from its value text.
 */
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Tenants.Variables
{
    public class ValueAnalysis
    {
        readonly ITenantVariable? posted;
        readonly TenantVariable? existing;

        public ValueAnalysis(ITenantVariable? posted, TenantVariable? existing)
        {
            this.posted = posted;
            this.existing = existing;
        }

        public bool PostedValueResourceExists => posted?.Value != null;

        public bool PostedValueIsEmpty => PostedValueResourceExists && string.IsNullOrEmpty(GetPostedValue());
        /// <summary>
        /// A missing post and a missing stored value both give null here, so they compare equal and
        /// do not count as different.
        /// </summary>
        public bool PostedValueIsDifferentFromExisting => GetPostedValue() != existing?.Value.Value;

        public bool IsPostedValueSensitive => posted?.Value?.IsSensitive ?? false;

        /// <summary>
        /// A sensitive post whose value is present but whose NewValue is null counts as unchanged.
        /// </summary>
        public bool SensitiveValueIsUnchanged => IsPostedValueSensitive && posted!.Value.SensitiveValue.HasValue && posted.Value.SensitiveValue.NewValue == null;

        string? GetPostedValue()
        {
            return posted?.Value.IsSensitive == true ? posted.Value.SensitiveValue.NewValue : posted?.Value.Value;
        }
    }
}
