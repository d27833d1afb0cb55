/*
 * Turns one applied manifest into resource details plus a YAML tree, reshapes that tree with the
 * normalizer for its resource kind, then passes it to SecretManifestSanitizer along with a
 * function that hashes values with a salt. The same tree node is changed in place at each step and
 * returned with the details.
 */
using YamlDotNet.RepresentationModel;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Kubernetes;
using KubernetesTinyTypes = CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers;

public class AppliedManifestProcessor
{
    readonly ManifestNormalizer manifestNormalizer;

    public AppliedManifestProcessor(ManifestNormalizer manifestNormalizer)
    {
        this.manifestNormalizer = manifestNormalizer;
    }

    public (KubernetesResourceDetails, YamlMappingNode) ParseAndProcessManifest(KubernetesTinyTypes.ManifestWithSensitiveValues manifest,
        string? defaultNamespace, ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        TenantId? tenantId)
    {
        var (resourceDetails, manifestRootNode) = ManifestParser.ParseManifest(manifest, defaultNamespace);

        // Normalizing before sanitizing means a Secret's stringData entries have already been
        // folded into data, Base64-encoded, when the sanitizer sees the tree.
        manifestNormalizer.Normalize(resourceDetails, manifestRootNode);

        // The salt joins project, environment and tenant, so one value gives different hashes in
        // different deployment targets.
        var salt = ManifestValueHash.GenerateSalt(projectId, environmentId, tenantId);

        SecretManifestSanitizer.SanitizeData(resourceDetails.GroupVersionKind, manifestRootNode, value => ManifestValueHash.HashValue(salt, value));
        return (resourceDetails, manifestRootNode);
    }

}
