/*
 * Response that carries one PlatformHub account resource. The protected parameterless constructor
 * lets serializers create it, and Account is marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

public class GetPlatformHubAccountByIdResponse : IResponse
{
    public GetPlatformHubAccountByIdResponse(PlatformHubAccountResource account)
    {
        Account = account;
    }

    // For serialization
    protected GetPlatformHubAccountByIdResponse()
    {
    }

    [Required]
    public PlatformHubAccountResource? Account { get; set; }
}
