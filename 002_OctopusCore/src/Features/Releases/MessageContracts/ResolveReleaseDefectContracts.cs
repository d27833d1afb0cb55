/*
 * Message contracts for a command that resolves a release's defect within one space, answered with
 * a single DefectResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.MessageContracts;

/// <summary>
/// Declared as an ICommand rather than an IRequest like the read contracts beside it, and names
/// only the release, not a particular defect.
/// </summary>
[MessageContract]
public class ResolveReleaseDefectCommand : ICommand<ResolveReleaseDefectCommand, ResolveReleaseDefectResponse>, ISpaceScoped
{
    public ResolveReleaseDefectCommand(SpaceId spaceId, ReleaseId releaseId)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
    }

    protected ResolveReleaseDefectCommand()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;
}

[MessageContract]
public class ResolveReleaseDefectResponse
{
    public ResolveReleaseDefectResponse(DefectResource defect)
    {
        Defect = defect;
    }

    protected ResolveReleaseDefectResponse()
    {
    }

    [Required]
    public DefectResource Defect { get; set; } = null!;
}
