/*
 * Gathers the metadata of every registered external identity provider into an array, in
 * enumeration order, and returns it with an empty link collection.
 */
using Octopus.Core.Features.Users.MessageContracts;
using CalvaDor.Extensibility.Authentication.Extensions.Identities;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Users;

public class GetUserIdentityMetadataRequestHandler : IHandleRequest<GetUserIdentityMetadataRequest,
    GetUserIdentityMetadataResponse>
{
    readonly IEnumerable<IUseAuthenticationIdentities> externalIdentityProviders;

    public GetUserIdentityMetadataRequestHandler(IEnumerable<IUseAuthenticationIdentities> externalIdentityProviders)
    {
        this.externalIdentityProviders = externalIdentityProviders;
    }

    public async Task<GetUserIdentityMetadataResponse> Handle(GetUserIdentityMetadataRequest request, CancellationToken cancellationToken)
    {
        // The handler does no asynchronous work; awaiting a completed task only lets it keep its
        // async signature.
        await Task.CompletedTask;
        return new GetUserIdentityMetadataResponse(externalIdentityProviders.Select(p => p.GetMetadata()).ToArray(),
            new CalvaDor.MessageContracts.LinkCollection());
    }
}
