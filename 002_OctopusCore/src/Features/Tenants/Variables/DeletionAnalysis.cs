/*
 * Decides whether a tenant variable should be deleted: when nothing was posted, when a sensitive
 * post has no value, or when a non-sensitive post has an empty value.
 */
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Tenants.Variables
{
    public class DeletionAnalysis
    {
        readonly ITenantVariable? posted;
        public DeletionAnalysis(ITenantVariable? posted)
        {
            this.posted = posted;
        }

        public bool ShouldDelete => posted == null || SensitiveShouldDelete || NonSensitiveShouldDelete;

        /// <summary>
        /// If the post exists but its Value is null, both checks yield false, so that case is not
        /// deleted.
        /// </summary>
        bool SensitiveShouldDelete => posted?.Value?.IsSensitive == true && posted.Value.SensitiveValue.HasValue == false;
        bool NonSensitiveShouldDelete => posted?.Value?.IsSensitive == false && string.IsNullOrEmpty(posted.Value.Value);
    }
}
