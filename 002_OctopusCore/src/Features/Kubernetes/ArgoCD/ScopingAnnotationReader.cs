using System.Collections.Generic;
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

/// <summary>
/// Reads the project, environment and tenant an application source is scoped to from the
/// application's annotations ("argo.octopus.com/project" and the like). In an application with
/// several sources each source is scoped by its own annotations, suffixed with the source name
/// ("argo.octopus.com/project.frontend"), so a source without a name is not scoped.
/// </summary>
static class ScopingAnnotationReader
{
    public static (ProjectSlug? ProjectSlug, EnvironmentSlug? EnvironmentSlug, TenantSlug? TenantSlug) GetScopeForApplicationSource(
        ApplicationSourceName? sourceName,
        IReadOnlyDictionary<string, string> annotations,
        bool isMultiSourceApplication)
    {
        return (
            Read(ArgoCDConstants.Annotations.Project, sourceName, annotations, isMultiSourceApplication).ToProjectSlug(),
            Read(ArgoCDConstants.Annotations.Environment, sourceName, annotations, isMultiSourceApplication).ToEnvironmentSlug(),
            Read(ArgoCDConstants.Annotations.Tenant, sourceName, annotations, isMultiSourceApplication).ToTenantSlug());
    }

    static string? Read(string key, ApplicationSourceName? sourceName, IReadOnlyDictionary<string, string> annotations, bool isMultiSourceApplication)
    {
        if (sourceName != null && annotations.TryGetValue($"{key}.{sourceName.Value}", out var sourceValue))
            return sourceValue;

        if (isMultiSourceApplication)
            return null;

        return annotations.TryGetValue(key, out var value) ? value : null;
    }
}
