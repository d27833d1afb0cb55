/*
 * Request message that asks for one Platform Hub account by its id. The handler answers with a
 * PlatformHubAccountResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

[MessageContract]
public class GetPlatformHubAccountByIdRequest : IRequest<GetPlatformHubAccountByIdRequest, PlatformHubAccountResource>, ISystemScoped
{
    public GetPlatformHubAccountByIdRequest(AccountId id)
    {
        Id = id;
    }
    
    protected GetPlatformHubAccountByIdRequest() { }
    
    [Required]
    public AccountId Id { get; set; }
}
