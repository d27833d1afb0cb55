/*
 * Defines the request and response message pair for producing a runbook snapshot template from a
 * project's Git repository. The request is space scoped and carries the space, project, Git ref
 * and runbook, all marked Required. The response carries the resulting template.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    /// <summary>
    /// Request for the snapshot template of a runbook kept in a project's Git repository, read at
    /// the Git ref given.
    /// </summary>
    [MessageContract]
    public class GenerateRunbookSnapshotTemplateInGitRequest : IRequest<GenerateRunbookSnapshotTemplateInGitRequest, GenerateRunbookSnapshotTemplateInGitResponse>,
        ISpaceScoped
    {
        /// <summary>
        /// Parameterless constructor is kept for deserialization.
        /// </summary>
        protected GenerateRunbookSnapshotTemplateInGitRequest()
        {
        }

        /// <summary>
        /// Sets all four required values. The protected constructor leaves them at default! for a
        /// deserializer to fill.
        /// </summary>
        public GenerateRunbookSnapshotTemplateInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, RunbookId runbookId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            GitRef = gitRef;
            RunbookId = runbookId;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = default!;

        [Required]
        public ProjectId ProjectId { get; set; } = default!;

        [Required]
        public GitUnknownRef GitRef { get; set; } = default!;

        [Required]
        public RunbookId RunbookId { get; set; } = default!;
    }

    /// <summary>
    /// The reply to the request above. Its single required property is set by the constructor, and
    /// there is no parameterless constructor.
    /// </summary>
    [MessageContract]
    public class GenerateRunbookSnapshotTemplateInGitResponse
    {
        public GenerateRunbookSnapshotTemplateInGitResponse(RunbookSnapshotTemplateResource snapshotTemplate)
        {
            SnapshotTemplate = snapshotTemplate;
        }

        [Required]
        public RunbookSnapshotTemplateResource SnapshotTemplate { get; set; }
    }
}
