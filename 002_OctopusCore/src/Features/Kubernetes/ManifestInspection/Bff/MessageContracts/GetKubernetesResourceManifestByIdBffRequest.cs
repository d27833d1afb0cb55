/*
 * Request message asking for one Kubernetes resource manifest by id within a space. The IRequest
 * pairing ties it to GetKubernetesResourceManifestByIdBffResponse as its answer.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts
{
    [MessageContract]
    public class GetKubernetesResourceManifestByIdBffRequest : IRequest<GetKubernetesResourceManifestByIdBffRequest, GetKubernetesResourceManifestByIdBffResponse>
    {
        public GetKubernetesResourceManifestByIdBffRequest(SpaceId spaceId, KubernetesResourceManifestId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// Lets an instance be created before SpaceId and Id are set, which both remain marked
        /// Required.
        /// </summary>
        protected GetKubernetesResourceManifestByIdBffRequest()
        {
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public KubernetesResourceManifestId Id { get; set; }
    }
}
