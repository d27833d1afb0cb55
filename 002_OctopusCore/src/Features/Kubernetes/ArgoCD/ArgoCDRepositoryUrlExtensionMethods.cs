using System;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

/// <summary>
/// Tells repository addresses of Argo CD application sources apart: an address with the "oci"
/// scheme points at an OCI registry, not at a Git repository, so it takes no Git credential.
/// </summary>
public static class ArgoCDRepositoryUrlExtensionMethods
{
    public const string OciScheme = "oci";

    public static bool IsPossibleArgoCDOciUrl(this Uri url)
        => url.IsAbsoluteUri && string.Equals(url.Scheme, OciScheme, StringComparison.OrdinalIgnoreCase);
}
