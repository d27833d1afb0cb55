/*
 * Asks for the Git credentials of one space, with an optional name and optional paging. Skip and
 * Take are nullable and marked optional, so either may be left out. Their pagination attributes
 * supply the validation and description for each value.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class GetGitCredentialsRequest : IRequest<GetGitCredentialsRequest, GetGitCredentialsResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetGitCredentialsRequest()
    {
    }

    public GetGitCredentialsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Optional]
    public string? Name { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}
