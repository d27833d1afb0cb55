/*
 * Response message carrying the list of manifest summaries. The list is marked Required, which
 * rejects only null, so an empty list is a valid response.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts
{
    [MessageContract]
    public class GetKubernetesResourceManifestSummariesBffResponse
    {
        public GetKubernetesResourceManifestSummariesBffResponse(List<KubernetesResourceManifestSummaryResource> resources)
        {
            Resources = resources;
        }

        [Required]
        public List<KubernetesResourceManifestSummaryResource> Resources { get; set; }
    }
}
