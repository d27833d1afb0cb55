/*
 * Defines a field-less, system-scoped request for identity metadata and a reply holding a
 * read-only list of IdentityMetadataResource entries plus a LinkCollection. The request's
 * constructor is public, while the reply's parameterless one is protected, so replies are built
 * with both values supplied.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Authentication.Resources.Identities;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class GetUserIdentityMetadataRequest : IRequest<GetUserIdentityMetadataRequest, GetUserIdentityMetadataResponse>, ISystemScoped
{
    public GetUserIdentityMetadataRequest() { }
}

[MessageContract]
public class GetUserIdentityMetadataResponse
{
    protected GetUserIdentityMetadataResponse() { }

    public GetUserIdentityMetadataResponse(IReadOnlyList<IdentityMetadataResource> providers, LinkCollection links)
    {
        Providers = providers;
        Links = links;
    }

    [Required]
    public IReadOnlyList<IdentityMetadataResource> Providers { get; set; }

    [Required]
    public LinkCollection Links { get; set; }
}
