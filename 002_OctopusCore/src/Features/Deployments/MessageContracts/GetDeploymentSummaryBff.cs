/*
 * Defines a request for the summary of one deployment in a space, and the reply to it. The reply
 * requires only the space id. The changes markdown, release, project, deployment process and
 * execution plan log context are all marked optional.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.DeploymentProcesses.MessageContracts;

namespace Octopus.Core.Features.Deployments.MessageContracts
{
    [MessageContract]
    public class GetDeploymentSummaryBffRequest : IRequest<GetDeploymentSummaryBffRequest, GetDeploymentSummaryBffResponse>
    {
        /// <summary>
        /// This is the only constructor, so each request is built with both the deployment id and
        /// the space id supplied.
        /// </summary>
        public GetDeploymentSummaryBffRequest(DeploymentId id, SpaceId spaceId)
        {
            this.Id = id;
            this.SpaceId = spaceId;
        }

        [Required]
        public DeploymentId Id { get; set; }
        
        [Required]
        public SpaceId SpaceId { get; set; }
    }

    [MessageContract]
    public class GetDeploymentSummaryBffResponse
    {
        /// <summary>
        /// Sets all six properties in one call; with no parameterless constructor, even the
        /// optional values must be passed as arguments.
        /// </summary>
        public GetDeploymentSummaryBffResponse(SpaceId spaceId, string changesMarkdown, ReleaseId releaseId, ProjectId projectId, DeploymentProcessId deploymentProcessId, ExecutionPlanLogContext executionPlanLogContext)
        {
            SpaceId = spaceId;
            ChangesMarkdown = changesMarkdown;
            ReleaseId = releaseId;
            ProjectId = projectId;
            DeploymentProcessId = deploymentProcessId;
            ExecutionPlanLogContext = executionPlanLogContext;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Optional]
        public string ChangesMarkdown { get; set; }
        
        [Optional]
        public ReleaseId  ReleaseId { get; set; }
        
        [Optional]
        public ProjectId ProjectId { get; set; }

        [Optional]
        public DeploymentProcessId DeploymentProcessId { get; set; }

        [Optional]
        public ExecutionPlanLogContext ExecutionPlanLogContext { get; set; }
    }
}
