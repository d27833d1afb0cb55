/*
 * Holds the two step action type strings and gathers both into one immutable set.
 */
using System.Collections.Immutable;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public static class ArgoCDActionNames
{
    public static readonly string UpdateArgoCDApplicationImageTags = "Octopus.ArgoCDUpdateImageTags";
    public static readonly string UpdateArgoCDApplicationManifests = "Octopus.ArgoCDUpdateManifests";

    /// <summary>
    /// Lookups match by exact, case-sensitive string comparison.
    /// </summary>
    public static readonly ImmutableHashSet<string> AllActionTypes = [UpdateArgoCDApplicationImageTags, UpdateArgoCDApplicationManifests];
}
