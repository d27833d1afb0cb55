/*
 * Query message for listing Platform Hub accounts. Every filter and paging value is optional, and
 * the handler supplies defaults for any that are left out.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

[MessageContract]
public class GetPlatformHubAccountsRequest : IRequest<GetPlatformHubAccountsRequest, PaginatedCollection<PlatformHubAccountResource>>, ISystemScoped
{
    /// <summary>
    /// Defaults to an empty array, which is handed to the account-type search as is.
    /// </summary>
    [Optional]
    public AccountType[] AccountType { get; set; } = [];
    
    public GetPlatformHubAccountsRequest()
    {
        
    }

    [Optional]
    public int? Skip { get; set; }
    
    [Optional]
    public int? Take { get; set; }

    [Optional]
    public string? Name { get; set; }
}
