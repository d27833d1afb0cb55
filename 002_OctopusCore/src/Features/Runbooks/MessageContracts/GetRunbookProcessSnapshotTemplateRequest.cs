/*
 * Request and response for the snapshot template of a runbook process. The process is identified
 * by RunbookProcessId within a space.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class GetRunbookProcessSnapshotTemplateRequest : IRequest<GetRunbookProcessSnapshotTemplateRequest, GetRunbookProcessSnapshotTemplateResponse>,
        ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        [Optional]
        public ProjectId? ProjectId { get; set; }

        /// <summary>
        /// This identifies a RunbookProcessId, not a runbook.
        /// </summary>
        [Required]
        public RunbookProcessId Id { get; set; }
    }

    [MessageContract]
    public class GetRunbookProcessSnapshotTemplateResponse
    {
        /// <summary>
        /// The template comes back as a RunbookSnapshotTemplateResource.
        /// </summary>
        public GetRunbookProcessSnapshotTemplateResponse(RunbookSnapshotTemplateResource resource)
        {
            Resource = resource;
        }

        [Required]
        public RunbookSnapshotTemplateResource Resource { get; set; }
    }
}
