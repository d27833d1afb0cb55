/*
 * Message contracts for fetching, within one space, the variable sets of a release in a project,
 * answered with an array of VariableSetResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.MessageContracts;

[MessageContract]
public class GetReleaseVariablesRequest : IRequest<GetReleaseVariablesRequest, GetReleaseVariablesResponse>, ISpaceScoped
{
    /// <summary>
    /// The request declares no constructor, so callers fill SpaceId, ProjectId and Id through the
    /// setters; any left unset stays null.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public ReleaseId Id { get; set; } = null!;
}

[MessageContract]
public class GetReleaseVariablesResponse
{
    public GetReleaseVariablesResponse(VariableSetResource[] variableSets)
    {
        VariableSets = variableSets;
    }

    [Required]
    public VariableSetResource[] VariableSets { get; set; } = null!;
}
