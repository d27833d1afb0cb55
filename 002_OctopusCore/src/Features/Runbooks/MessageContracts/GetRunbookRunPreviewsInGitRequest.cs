/*
 * Request and response for previewing runbook runs against a runbook stored in version control.
 * The request adds a GitUnknownRef to the space, project, and runbook, and takes its preview list
 * through the constructor. It shares IGetRunbookRunPreviewsInRequest with the database variant, so
 * code written against that interface can handle either.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class GetRunbookRunPreviewsInGitRequest : IRequest<GetRunbookRunPreviewsInGitRequest, GetRunbookRunPreviewsInGitResponse>,
        IGetRunbookRunPreviewsInRequest, ISpaceScoped
    {
        protected GetRunbookRunPreviewsInGitRequest()
        {
        }
        
        /// <summary>
        /// Parameter order is space, runbook, project, ref, previews. The list is stored as passed,
        /// so passing null replaces the empty default with null.
        /// </summary>
        public GetRunbookRunPreviewsInGitRequest(SpaceId spaceId, RunbookId runbookId, ProjectId projectId, GitUnknownRef gitRef, List<DeploymentPreviewRequest> deploymentPreviews)
        {
            SpaceId = spaceId;
            RunbookId = runbookId;
            ProjectId = projectId;
            GitRef = gitRef;
            DeploymentPreviews = deploymentPreviews;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        public GitUnknownRef GitRef { get; set; }
        
        [Required]
        public RunbookId RunbookId { get; set; }
        
        /// <summary>
        /// The initializer only applies when the protected constructor is used.
        /// </summary>
        [Required]
        public List<DeploymentPreviewRequest> DeploymentPreviews { get; set; } = new List<DeploymentPreviewRequest>();

        /// <summary>
        /// False by default, which leaves disabled steps out of the previews.
        /// </summary>
        [Optional]
        public bool IncludeDisabledSteps { get; set; }
    }

    [MessageContract]
    public class GetRunbookRunPreviewsInGitResponse
    {
        protected GetRunbookRunPreviewsInGitResponse()
        {
        }

        public GetRunbookRunPreviewsInGitResponse(IReadOnlyCollection<RunbookRunPreviewResource> runbookRunPreviews)
        {
            RunbookRunPreviews = runbookRunPreviews;
        }

        [Required]
        public IReadOnlyCollection<RunbookRunPreviewResource> RunbookRunPreviews { get; set; }
    }
}
