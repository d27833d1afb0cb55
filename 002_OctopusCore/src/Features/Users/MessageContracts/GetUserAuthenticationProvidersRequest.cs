/*
 * Defines a system-scoped request for a user's authentication providers, with the user id
 * optional. Its reply bundles three values: the provider list, a flag saying whether the current
 * user may edit that user's identities, and a LinkCollection. All three are required and are set
 * together by the reply's public constructor.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class GetUserAuthenticationProvidersRequest : IRequest<GetUserAuthenticationProvidersRequest, GetUserAuthenticationProvidersResponse>, ISystemScoped
{
    /// <summary>
    /// Marked Optional although the property type is not declared nullable, so a request may leave
    /// it unset.
    /// </summary>
    [Optional]
    public UserId UserId { get; set; }
}

[MessageContract]
public class GetUserAuthenticationProvidersResponse
{
    protected GetUserAuthenticationProvidersResponse() { }

    public GetUserAuthenticationProvidersResponse(IReadOnlyList<AuthenticationProviderElement> authenticationProviders, bool canCurrentUserEditIdentitiesForUser, LinkCollection links)
    {
        AuthenticationProviders = authenticationProviders;
        CanCurrentUserEditIdentitiesForUser = canCurrentUserEditIdentitiesForUser;
        Links = links;
    }

    [Required]
    public IReadOnlyList<AuthenticationProviderElement> AuthenticationProviders { get; set; }

    [Required]
    public bool CanCurrentUserEditIdentitiesForUser { get; set; }

    [Required]
    public LinkCollection Links { get; set; }
}
