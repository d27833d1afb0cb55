/*
 * Project slug that trims surrounding whitespace on construction, while ToProjectSlug maps null or
 * blank input to null. For example, "  web-app " becomes "web-app" and "   " becomes null.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Models
{
    public class ProjectSlug : CaseInsensitiveStringTinyType
    {
        public ProjectSlug(string value) : base(value.Trim())
        {
        }
    }

    static class ProjectSlugExtensionMethods
    {
        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("value")]
        public static ProjectSlug? ToProjectSlug(this string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : new ProjectSlug(value.Trim());
        }
    }
}
