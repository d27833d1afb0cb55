using Octopus.TinyTypes;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Models
{
    /// <summary>
    /// Case-insensitive slug. The constructor trims the value, so " Production" and "production"
    /// compare equal.
    /// </summary>
    public class EnvironmentSlug : CaseInsensitiveStringTinyType
    {
        public EnvironmentSlug(string value) : base(value.Trim())
        {
        }
    }

    static class EnvironmentSlugExtensionMethods
    {
        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("value")]
        public static EnvironmentSlug? ToEnvironmentSlug(this string? value)
        {
            // Null, empty or whitespace-only input gives null, not a slug.
            return string.IsNullOrWhiteSpace(value) ? null : new EnvironmentSlug(value.Trim());
        }
    }
}
