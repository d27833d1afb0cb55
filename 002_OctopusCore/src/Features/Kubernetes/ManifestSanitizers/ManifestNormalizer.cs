/*
 * Runs the one normalizer whose CanNormalize accepts the resource on its manifest, or logs at
 * debug level when none does.
 */
using System.Linq;
using Serilog;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ManifestSanitizers;

public class ManifestNormalizer
{
    readonly ILogger logger;
    readonly IKubernetesManifestNormalizer[] normalizers;

    public ManifestNormalizer(IKubernetesManifestNormalizer[] normalizers, ILogger logger)
    {
        this.logger = logger;
        this.normalizers = normalizers;
    }

    public void Normalize(KubernetesResourceDetails resourceDetails, YamlMappingNode manifest)
    {
        // SingleOrDefault throws when two normalizers both accept a resource, so their
        // CanNormalize checks must not overlap.
        var normaliser = normalizers.SingleOrDefault(n => n.CanNormalize(resourceDetails));
        if (normaliser != null)
        {
            normaliser.Normalize(manifest);
        }
        else
        {
            logger.Debug("Manifest for {ResourceName} has no matching normalizer", resourceDetails.Name);
        }
    }
}
