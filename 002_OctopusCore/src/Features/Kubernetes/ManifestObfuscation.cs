/*
 * Masks a Kubernetes manifest in two passes. First the manifest is parsed, v1 Secret data is
 * replaced by a mask, the kubectl last-applied annotation is dropped, and the tree is serialized
 * back to YAML. Then that text is scanned for every known sensitive value. The optional custom
 * masker is shared by both passes, and each pass is recorded as an event on one tracing activity.
 */
using System.Diagnostics;
using System.Linq;
using Octopus.Core.Features.Kubernetes.ManifestSanitizers;
using Octopus.Core.Model.Kubernetes;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Security.Masking;
using YamlDotNet.RepresentationModel;
using CustomStringMasker = Octopus.Shared.Security.Masking.CustomStringMasker;

namespace Octopus.Core.Features.Kubernetes;

public static class ManifestObfuscation
{
    public static string Obfuscate(
        ManifestWithSensitiveValues manifestWithSensitiveValues,
        SensitiveStringArray sensitiveValueArray,
        string? kubernetesNamespace = null,
        CustomStringMasker? customStringMasker = null)
    {
        // StartActivity returns null when nothing is listening, hence the null-conditional calls
        // below.
        using var obfuscationActivity = ActivitySources.Default.StartActivity("Obfuscating Kubernetes Manifest", ActivityKind.Internal);

        obfuscationActivity?.AddEvent(new ActivityEvent("Performing structured obfuscation"));
        var manifestAfterStructuredObfuscation = StructuredObfuscation(manifestWithSensitiveValues, kubernetesNamespace, customStringMasker);

        obfuscationActivity?.AddEvent(new ActivityEvent("Performing sensitive value obfuscation"));
        return SensitiveVariablesObfuscation(manifestAfterStructuredObfuscation, sensitiveValueArray, customStringMasker);
    }

    static string StructuredObfuscation(ManifestWithSensitiveValues manifestWithSensitiveValues,
        string? kubernetesNamespace,
        CustomStringMasker? customStringMasker)
    {
        // Parsing yields both the resource identity, which decides whether Secret masking applies,
        // and the mutable YAML tree that the later steps edit in place.
        var (resourceDetails, parsedManifest) = ManifestParser.ParseManifest(manifestWithSensitiveValues, kubernetesNamespace);

        // The `MaskKubernetesSecrets(...)` step MUST occur first!

        MaskKubernetesSecrets(resourceDetails, parsedManifest, customStringMasker);

        RedactLastApplied(parsedManifest);

        return YamlSerializers.ObservabilityYamlSerializer().Serialize(parsedManifest);
    }

    /// <summary>
    /// Public so callers can strip the annotation on its own; when there is no metadata or
    /// annotations mapping, it does nothing. The annotation holds a copy of the applied object, so
    /// Secret values masked elsewhere would otherwise survive in it.
    /// </summary>
    public static void RedactLastApplied(YamlMappingNode rootNode)
    {
        var metadataNode = rootNode.GetChildNodeIfExists<YamlMappingNode>("metadata");
        var annotationsNode = metadataNode?.GetChildNodeIfExists<YamlMappingNode>("annotations");
        var lastAppliedConfigurationNode =
            annotationsNode?.Children.Keys.FirstOrDefault(k => k is YamlScalarNode scalarNode && scalarNode.Value == "kubectl.kubernetes.io/last-applied-configuration");

        if (lastAppliedConfigurationNode != null)
        {
            annotationsNode!.Children.Remove(lastAppliedConfigurationNode);
        }
    }

    static void MaskKubernetesSecrets(KubernetesResourceDetails resourceDetails,
        YamlMappingNode parsedManifest,
        CustomStringMasker? customStringMasker)
    {
        // Only resources whose group, version and kind mark a v1 Secret are touched, and every
        // other kind passes through unchanged. Each data value becomes the custom masker's result,
        // or SensitiveDataMask.Mask when there is no masker or it returns null.
        if (resourceDetails.GroupVersionKind.IsKubernetesV1Secret())
        {
            SecretManifestSanitizer.SanitizeData(resourceDetails.GroupVersionKind,
                parsedManifest,
                (value) => customStringMasker?.Invoke(value) ?? SensitiveDataMask.Mask);
        }
    }

    static string SensitiveVariablesObfuscation(string manifestWithSensitiveValues, SensitiveStringArray sensitiveValueArray, CustomStringMasker customStringMasker)
    {
        // If we don't have any sensitive values, we don't need to obfuscate anything
        var sensitiveValues = sensitiveValueArray.Value;
        if (sensitiveValues.Length == 0)
        {
            return manifestWithSensitiveValues;
        }

        var maskedManifest = string.Empty;

        // The masker hands its result to this callback rather than returning it, so Flush must run
        // before returning; otherwise maskedManifest may still hold the empty string it started
        // with.
        var sensitiveValueMasker = new SensitiveValueMasker((maskingOutput) =>
        {
            maskedManifest = maskingOutput;
        }, sensitiveValues, customStringMasker);

        sensitiveValueMasker.SafeSanitize(manifestWithSensitiveValues);
        sensitiveValueMasker.Flush();

        return maskedManifest;
    }
}
