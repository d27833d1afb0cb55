/*
 * Second version of the version-controlled runbook environments request. The request has the same
 * four required values as the first version: space, project, Git ref, and runbook Id. The only
 * change is the response, which carries BaseEnvironmentV2Resource items instead of
 * EnvironmentResource.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Features.Environments.MessageContracts;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class GetRunbookEnvironmentsInGitRequestV2 : IRequest<GetRunbookEnvironmentsInGitRequestV2, GetRunbookEnvironmentsInGitResponseV2>,
        ISpaceScoped
    {
        protected GetRunbookEnvironmentsInGitRequestV2()
        {
        }

        /// <summary>
        /// Same parameter order as the first version: space, project, ref, then Id.
        /// </summary>
        public GetRunbookEnvironmentsInGitRequestV2(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, RunbookId id)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            GitRef = gitRef;
            Id = id;
        }

        [Required]
        public RunbookId Id { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Every value is required, because the runbook can only be read from a specific ref.
        /// </summary>
        [Required]
        public GitUnknownRef GitRef { get; set; }
    }

    [MessageContract]
    public class GetRunbookEnvironmentsInGitResponseV2
    {
        protected GetRunbookEnvironmentsInGitResponseV2()
        {
        }

        public GetRunbookEnvironmentsInGitResponseV2(IReadOnlyCollection<BaseEnvironmentV2Resource> environments)
        {
            Environments = environments;
        }

        [Required]
        public IReadOnlyCollection<BaseEnvironmentV2Resource> Environments { get; set; }
    }
}
