/*
 * Defines a space-scoped request that looks up a single account by id and the response that wraps
 * the account resource found. Both types expose a public constructor that sets every required
 * property and a protected parameterless one that outside code cannot call.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Accounts.MessageContracts;

[MessageContract]
public class GetAccountByIdRequest : IRequest<GetAccountByIdRequest, GetAccountByIdResponse>,
                                     ISpaceScoped
{
    protected GetAccountByIdRequest()
    {
    }

    public GetAccountByIdRequest(
        SpaceId spaceId,
        AccountId id
    )
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public AccountId Id { get; set; }
}

[MessageContract]
public class GetAccountByIdResponse
{
    protected GetAccountByIdResponse()
    {
    }

    public GetAccountByIdResponse(AccountResource account)
    {
        Account = account;
    }

    [Required]
    public AccountResource Account { get; set; }
}
