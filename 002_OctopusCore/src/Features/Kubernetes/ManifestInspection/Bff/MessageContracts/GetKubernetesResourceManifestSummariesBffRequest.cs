/*
 * Request message listing manifest summaries in a space for a deployment or a runbook run.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts
{
    [MessageContract]
    public class GetKubernetesResourceManifestSummariesBffRequest : IRequest<GetKubernetesResourceManifestSummariesBffRequest, GetKubernetesResourceManifestSummariesBffResponse>
    {
        public GetKubernetesResourceManifestSummariesBffRequest(SpaceId spaceId, DeploymentId deploymentId, RunbookRunId runbookRunId)
        {
            SpaceId = spaceId;
            DeploymentId = deploymentId;
            RunbookRunId = runbookRunId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Both execution ids are marked Optional and only SpaceId is Required, so the attributes
        /// alone accept both ids, either one or neither; which one applies is decided by whatever
        /// handles the request.
        /// </summary>
        [Optional]
        public DeploymentId DeploymentId { get; set; }
        
        [Optional]
        public RunbookRunId RunbookRunId { get; set; }
    }
}
