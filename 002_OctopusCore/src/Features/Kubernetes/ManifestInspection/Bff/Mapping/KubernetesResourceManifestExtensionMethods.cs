/*
 * Maps a stored Kubernetes resource manifest into the outgoing resource shapes. The caller
 * supplies the manifest text and, for summaries, a status string; neither is read from the source.
 * Deployment manifests and runbook-run manifests are told apart by runtime type. Each mapping
 * fills the matching execution id and leaves the other one null. GetExecutionId returns whichever
 * id applies and throws for any other subtype.
 */
using System;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts;
using Octopus.Core.Model.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.Mapping;

public static class KubernetesResourceManifestExtensionMethods
{
    /// <summary>
    /// Both optional ids come from type tests, so a manifest of neither subtype maps with both ids
    /// null rather than failing.
    /// </summary>
    public static KubernetesResourceManifestResource ToKubernetesResourceManifestResource(this KubernetesResourceManifest source, string manifestContent)
    {
        return new KubernetesResourceManifestResource(
            source.Id,
            source.Name.ToKubernetesResourceName(),
            source.KubernetesNamespace,
            source.GroupVersionKind.Group,
            source.GroupVersionKind.Version,
            source.GroupVersionKind.Kind,
            (source as DeploymentKubernetesResourceManifest)?.DeploymentId,
            (source as RunbookRunKubernetesResourceManifest)?.RunbookRunId,
            source.DeploymentActionId,
            source.MachineId,
            source.MachineName,
            manifestContent
        );
    }

    /// <summary>
    /// Maps the same fields in the same order as the full resource, with resourceStatus added last.
    /// </summary>
    public static KubernetesResourceManifestSummaryResource ToKubernetesResourceManifestSummaryResource(this KubernetesResourceManifest source, string manifestContent, string resourceStatus)
    {
        return new KubernetesResourceManifestSummaryResource(
            source.Id,
            source.Name.ToKubernetesResourceName(),
            source.KubernetesNamespace,
            source.GroupVersionKind.Group,
            source.GroupVersionKind.Version,
            source.GroupVersionKind.Kind,
            (source as DeploymentKubernetesResourceManifest)?.DeploymentId,
            (source as RunbookRunKubernetesResourceManifest)?.RunbookRunId,
            source.DeploymentActionId,
            source.MachineId,
            source.MachineName,
            manifestContent,
            resourceStatus
        );
    }

    public static string GetExecutionId(this KubernetesResourceManifest source)
    {
        // Unlike the two mappings, an unrecognised subtype throws ArgumentOutOfRangeException
        // here, so callers must pass only deployment or runbook-run manifests.
        return source switch
        {
            DeploymentKubernetesResourceManifest deploymentKubernetesResourceManifest => deploymentKubernetesResourceManifest.DeploymentId.Value,
            RunbookRunKubernetesResourceManifest runbookRunKubernetesResourceManifest => runbookRunKubernetesResourceManifest.RunbookRunId.Value,
            _ => throw new ArgumentOutOfRangeException(nameof(source))
        };
    }
}
