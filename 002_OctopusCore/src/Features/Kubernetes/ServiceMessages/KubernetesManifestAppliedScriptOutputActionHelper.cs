/*
 * Pulls the fields shared by k8s-manifest-applied messages, which are the required manifest,
 * converted to a manifest with sensitive values, and the optional namespace, for the manifest
 * mappers.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;

namespace Octopus.Core.Features.Kubernetes.ServiceMessages;

static class KubernetesManifestAppliedScriptOutputActionHelper
{
    internal static (ManifestWithSensitiveValues, string) GetCommonProperties(ScriptOutputAction scriptOutput)
    {
        var manifestResource = scriptOutput.GetRequiredProperty("manifest");
        var kubernetesNamespace = scriptOutput.GetOptionalProperty("ns");

        return (manifestResource.ToManifestWithSensitiveValues(), kubernetesNamespace);
    }
}
