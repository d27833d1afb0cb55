/*
 * Response message carrying one manifest resource, including its content string, for the by-id
 * request; Resource is marked Required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts
{
    [MessageContract]
    public class GetKubernetesResourceManifestByIdBffResponse
    {
        public GetKubernetesResourceManifestByIdBffResponse(KubernetesResourceManifestResource resource)
        {
            Resource = resource;
        }

        [Required]
        public KubernetesResourceManifestResource Resource { get; set; }
    }
}
