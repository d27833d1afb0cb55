/*
 * Message contracts for listing authentication providers that support external groups: a request
 * with no data, and a response that holds the provider list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ExternalSecurityGroups.MessageContracts;

[MessageContract]
public class GetExternalSecurityGroupProvidersRequest : IRequest<GetExternalSecurityGroupProvidersRequest, GetExternalSecurityGroupProvidersResponse>, ISystemScoped
{
}

[MessageContract]
public class GetExternalSecurityGroupProvidersResponse
{
    /// <summary>
    /// Initialized to an empty list, so an instance built through the protected parameterless
    /// constructor never exposes a null list.
    /// </summary>
    [Required]
    public List<AuthenticationProviderThatSupportsGroups> ExternalAuthenticationProviders { get; set; } = new();

    public GetExternalSecurityGroupProvidersResponse(List<AuthenticationProviderThatSupportsGroups> externalAuthenticationProviders)
    {
        ExternalAuthenticationProviders = externalAuthenticationProviders;
    }

    protected GetExternalSecurityGroupProvidersResponse()
    {
    }
}
