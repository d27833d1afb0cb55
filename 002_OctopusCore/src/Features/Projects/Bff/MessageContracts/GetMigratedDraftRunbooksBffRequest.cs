/*
 * Requests the migrated draft runbooks of a project at a git reference. The three
 * primary-constructor values are copied into settable Required properties.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetMigratedDraftRunbooksBffRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef) : IRequest<GetMigratedDraftRunbooksBffRequest, GetMigratedDraftRunbooksBffResponse>
{
    [Required]
    public SpaceId SpaceId { get; set; } = spaceId;

    [Required]
    public ProjectId ProjectId { get; set; } = projectId;

    /// <summary>
    /// Settable, like the two ids, so a value given to the constructor can be replaced afterwards.
    /// </summary>
    [Required]
    public GitUnknownRef GitRef { get; set; } = gitRef;
}
