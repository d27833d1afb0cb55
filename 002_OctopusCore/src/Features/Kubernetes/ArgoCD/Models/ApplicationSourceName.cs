/*
 * Wraps an Argo CD application source name in a case-sensitive string type, with a string
 * extension that trims input and returns null for null, empty or whitespace text.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Models;

class ApplicationSourceName : CaseSensitiveStringTinyType
{
    public ApplicationSourceName(string value) : base(value)
    {
    }
}

static class ApplicationSourceNameExtensionMethods
{
    [return: NotNullIfNotNull("value")]
    public static ApplicationSourceName? ToApplicationSourceName(this string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return new ApplicationSourceName(value.Trim());
        }

        return null;
    }
}
