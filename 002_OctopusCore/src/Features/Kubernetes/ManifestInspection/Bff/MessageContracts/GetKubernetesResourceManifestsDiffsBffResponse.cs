/*
 * Response message for the diff request: a Required list of per-deployment groups, each holding
 * step groups that in turn hold added, changed, removed or unchanged entries.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts.Diffs;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts
{
    [MessageContract]
    public class GetKubernetesResourceManifestsDiffsBffResponse
    {
        public GetKubernetesResourceManifestsDiffsBffResponse(List<KubernetesResourceManifestDeploymentDiffsResource> resources)
        {
            Resources = resources;
        }

        [Required]
        public List<KubernetesResourceManifestDeploymentDiffsResource> Resources { get; set; }
    }
}
