/*
 * Request and response for previewing runbook runs against a database-stored runbook. The request
 * names the space, project, and runbook, plus a list of DeploymentPreviewRequest entries, each
 * presumably describing one preview. It implements IGetRunbookRunPreviewsInRequest, which is
 * shared with the Git variant. The response returns one RunbookRunPreviewResource collection.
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

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class GetRunbookRunPreviewsInDatabaseRequest : IRequest<GetRunbookRunPreviewsInDatabaseRequest, GetRunbookRunPreviewsInDatabaseResponse>,
        IGetRunbookRunPreviewsInRequest, ISpaceScoped
    {
        /// <summary>
        /// Parameter order is space, runbook, project, which differs from the property order. The
        /// constructor does not fill DeploymentPreviews.
        /// </summary>
        public GetRunbookRunPreviewsInDatabaseRequest(SpaceId spaceId, RunbookId runbookId, ProjectId projectId)
        {
            SpaceId = spaceId;
            RunbookId = runbookId;
            ProjectId = projectId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        public RunbookId RunbookId { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers add preview requests to it instead of assigning a
        /// new list.
        /// </summary>
        [Required]
        public List<DeploymentPreviewRequest> DeploymentPreviews { get; set; } = new List<DeploymentPreviewRequest>();

        /// <summary>
        /// Defaults to false, so disabled steps are left out unless a caller asks for them.
        /// </summary>
        [Optional]
        public bool IncludeDisabledSteps { get; set; }
    }

    [MessageContract]
    public class GetRunbookRunPreviewsInDatabaseResponse
    {
        public GetRunbookRunPreviewsInDatabaseResponse(IReadOnlyCollection<RunbookRunPreviewResource> runbookRunPreviews)
        {
            RunbookRunPreviews = runbookRunPreviews;
        }

        [Required]
        public IReadOnlyCollection<RunbookRunPreviewResource> RunbookRunPreviews { get; set; }
    }
}
