/*
 * Request and response for the environments of a runbook held in version control. The runbook is
 * located by space, project, and a GitUnknownRef naming the branch, tag, or commit to read. The
 * response returns EnvironmentResource items.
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

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class GetRunbookEnvironmentsInGitRequest : IRequest<GetRunbookEnvironmentsInGitRequest, GetRunbookEnvironmentsInGitResponse>,
        ISpaceScoped
    {
        protected GetRunbookEnvironmentsInGitRequest()
        {
        }

        /// <summary>
        /// The constructor takes the runbook Id last, although Id is the first property declared.
        /// </summary>
        public GetRunbookEnvironmentsInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, RunbookId id)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            GitRef = gitRef;
        }

        [Required]
        public RunbookId Id { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// The ref is unresolved at this point; the handler has to interpret it against the
        /// project's repository.
        /// </summary>
        [Required]
        public GitUnknownRef GitRef { get; set; }
    }

    [MessageContract]
    public class GetRunbookEnvironmentsInGitResponse
    {
        protected GetRunbookEnvironmentsInGitResponse()
        {
        }

        public GetRunbookEnvironmentsInGitResponse(IReadOnlyCollection<EnvironmentResource> environments)
        {
            Environments = environments;
        }

        [Required]
        public IReadOnlyCollection<EnvironmentResource> Environments { get; set; }
    }
}
