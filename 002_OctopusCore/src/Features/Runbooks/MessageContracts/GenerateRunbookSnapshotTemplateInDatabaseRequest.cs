/*
 * Request and response for generating a snapshot template for a runbook stored in the database.
 * The request names the space and runbook and is space-scoped through ISpaceScoped. The response
 * wraps the resulting RunbookSnapshotTemplateResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class GenerateRunbookSnapshotTemplateInDatabaseRequest : IRequest<GenerateRunbookSnapshotTemplateInDatabaseRequest, GenerateRunbookSnapshotTemplateInDatabaseResponse>,
        ISpaceScoped
    {
        protected GenerateRunbookSnapshotTemplateInDatabaseRequest()
        {
        }

        public GenerateRunbookSnapshotTemplateInDatabaseRequest(SpaceId spaceId, RunbookId runbookId)
        {
            SpaceId = spaceId;
            RunbookId = runbookId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public RunbookId RunbookId { get; set; }

        /// <summary>
        /// Not set by the public constructor, so it stays null unless a caller assigns it.
        /// </summary>
        [Optional]
        public ProjectId? ProjectId { get; set; }
    }

    [MessageContract]
    public class GenerateRunbookSnapshotTemplateInDatabaseResponse
    {
        /// <summary>
        /// The response has no parameterless constructor; it is always built with a template.
        /// </summary>
        public GenerateRunbookSnapshotTemplateInDatabaseResponse(RunbookSnapshotTemplateResource snapshotTemplate)
        {
            SnapshotTemplate = snapshotTemplate;
        }

        [Required]
        public RunbookSnapshotTemplateResource SnapshotTemplate { get; set; }
    }
}
