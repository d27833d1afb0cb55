/*
 * Holds two fixed sets of action type strings used to filter telemetry. The nested set lists eight
 * Kubernetes and Helm step types, and the outer set is that set plus the script-run type.
 */
using System.Collections.Immutable;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

static class KubernetesActions
{
    /// <summary>
    /// The nested class's Types is initialized before this Union reads it, so the outer set always
    /// holds nine entries.
    /// </summary>
    public static readonly ImmutableHashSet<string> Types = ImmutableHashSet.Create("Octopus.KubernetesRunScript")
        .Union(SupportingObjectStatusCheck.Types);

    public static class SupportingObjectStatusCheck
    {
        public static readonly ImmutableHashSet<string> Types = ImmutableHashSet.Create(
            "Octopus.KubernetesDeployContainers",
            "Octopus.KubernetesDeployIngress",
            "Octopus.KubernetesDeploySecret",
            "Octopus.KubernetesDeployConfigMap",
            "Octopus.KubernetesDeployService",
            "Octopus.KubernetesDeployRawYaml",
            "Octopus.Kubernetes.Kustomize",
            "Octopus.HelmChartUpgrade");


    }
}
