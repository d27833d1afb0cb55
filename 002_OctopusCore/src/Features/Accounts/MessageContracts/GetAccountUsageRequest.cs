/*
 * Defines a space-scoped request for the usage of one account and the response that wraps an
 * AccountUsageResource describing it. The request carries only the space and account ids, both
 * required and both set by the public constructor; the response's single property is required too.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Accounts.MessageContracts;

[MessageContract]
public class GetAccountUsageRequest : IRequest<GetAccountUsageRequest, GetAccountUsageResponse>,
                                      ISpaceScoped
{
    protected GetAccountUsageRequest()
    {
    }

    public GetAccountUsageRequest(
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
public class GetAccountUsageResponse
{
    protected GetAccountUsageResponse()
    {
    }

    public GetAccountUsageResponse(AccountUsageResource accountUsage)
    {
        AccountUsage = accountUsage;
    }

    [Required]
    public AccountUsageResource AccountUsage { get; set; }
}
