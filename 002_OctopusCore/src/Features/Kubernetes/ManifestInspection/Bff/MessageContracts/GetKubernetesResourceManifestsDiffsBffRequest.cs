/*
 * Request message comparing the manifests of two deployments within one space. All three ids are
 * marked Required, and the answer nests its results by deployment, then by step, then by diff
 * entry.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts
{
    [MessageContract]
    public class GetKubernetesResourceManifestsDiffsBffRequest : IRequest<GetKubernetesResourceManifestsDiffsBffRequest, GetKubernetesResourceManifestsDiffsBffResponse>
    {
        public GetKubernetesResourceManifestsDiffsBffRequest(SpaceId spaceId, DeploymentId fromDeploymentId, DeploymentId toDeploymentId)
        {
            SpaceId = spaceId;
            FromDeploymentId = fromDeploymentId;
            ToDeploymentId = toDeploymentId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Required]
        public DeploymentId FromDeploymentId { get; set; }
        
        [Required]
        public DeploymentId ToDeploymentId { get; set; }
    }
}
