/*
 * Registers KubernetesResourceManifestCustomRestriction as the only restriction for
 * KubernetesResourceManifest documents, so manifest view decisions come from that class and its
 * filter.
 */
using Octopus.Core.Model.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class KubernetesResourceManifestRestrictionDefinition: SpaceDocumentRestrictionDefinition<KubernetesResourceManifest, KubernetesResourceManifestId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<KubernetesResourceManifest, KubernetesResourceManifestId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddCustomRestriction<KubernetesResourceManifestCustomRestriction>();
        }
    }
}
