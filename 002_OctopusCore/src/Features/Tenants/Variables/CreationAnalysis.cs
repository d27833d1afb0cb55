/*
 * Decides whether a posted tenant variable should be created: the post must exist and carry a
 * value, judged by whether it is sensitive.
 */
using Octopus.Core.Features.Tenants.MessageContracts;

namespace Octopus.Core.Features.Tenants.Variables
{
    public class CreationAnalysis
    {
        readonly ITenantVariable? posted;
        public CreationAnalysis(ITenantVariable? posted)
        {
            this.posted = posted;
        }

        public bool ShouldCreate => posted != null && ValueExists;

        /// <summary>
        /// The null-forgiving access is reached only after ShouldCreate's null check has
        /// short-circuited.
        /// </summary>
        bool ValueExists => posted!.Value.IsSensitive
            ? posted.Value.SensitiveValue.HasValue
            : !string.IsNullOrEmpty(posted.Value.Value);
    }
}
