/*
 * Response that wraps a paginated collection of PlatformHub account resources. It has a protected
 * parameterless constructor so serializers can create it before Accounts is set.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

public class GetPlatformHubAccountsResponse : IResponse
{
    public GetPlatformHubAccountsResponse(PaginatedCollection<PlatformHubAccountResource> accounts)
    {
        Accounts = accounts;
    }

    // For serialization
    protected GetPlatformHubAccountsResponse()
    {
    }

    [Required]
    public PaginatedCollection<PlatformHubAccountResource>? Accounts { get; set; }
}
