/*
 * Tenant slug with the same rules as ProjectSlug: the constructor trims the value, and
 * ToTenantSlug returns null for null, empty or whitespace-only input.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Models
{
    class TenantSlug : CaseInsensitiveStringTinyType
    {
        public TenantSlug(string value) : base(value.Trim())
        {
        }
    }
    
    static class TenantSlugExtensionMethods
    {
        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("value")]
        public static TenantSlug? ToTenantSlug(this string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : new TenantSlug(value.Trim());
        }
    }
}
