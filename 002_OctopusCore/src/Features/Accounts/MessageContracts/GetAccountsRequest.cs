/*
 * Defines a space-scoped request for accounts, optionally filtered by partial name and account
 * types and paged by Skip and Take, and the response that returns them as a ResourceCollection.
 * Only SpaceId is required.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Accounts.MessageContracts;

[MessageContract]
public class GetAccountsRequest : IRequest<GetAccountsRequest, GetAccountsResponse>,
                                  IOptionalPaginationRequest,
                                  ISpaceScoped
{
    protected GetAccountsRequest()
    {
    }

    public GetAccountsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Optional]
    public string? PartialName { get; set; }

    /// <summary>
    /// Defaults to an empty array rather than null, so code reading the filter can enumerate it
    /// without a null check.
    /// </summary>
    [Optional]
    public AccountType[] AccountType { get; set; } = Array.Empty<AccountType>();

    /// <summary>
    /// Skip and Take are nullable, so leaving both unset can be told apart from an explicit zero.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}

[MessageContract]
public class GetAccountsResponse
{
    protected GetAccountsResponse()
    {
    }

    public GetAccountsResponse(ResourceCollection<AccountResource> accounts)
    {
        Accounts = accounts;
    }

    [Required]
    public ResourceCollection<AccountResource> Accounts { get; set; }
}
