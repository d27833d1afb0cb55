/*
 * Asks for the package and Git resource details of one runbook run, found by its RunbookRunId
 * within a space and project, and is answered by GetRunbookRunDetailsResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;


// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookRunDetailsRequest : IRequest<GetRunbookRunDetailsRequest, GetRunbookRunDetailsResponse>
    {
        protected GetRunbookRunDetailsRequest()
        {
        }

        public GetRunbookRunDetailsRequest(
            SpaceId spaceId,
            ProjectId projectId,
            RunbookRunId id)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            Id = id;
        }

        /// <summary>
        /// All three identifiers are required. The null! initializers only silence nullable
        /// warnings until the constructor or a setter assigns a real value.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public ProjectId ProjectId { get; set; } = null!;

        [Required]
        public RunbookRunId Id { get; set; } = null!;
    }
}
