/*
 * Answers the external security group providers request by collecting the group lookup element
 * from each injected authentication provider that supports groups. Disabled providers are skipped
 * and null elements are dropped. The remaining elements keep the order in which the providers were
 * injected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ExternalSecurityGroups.MessageContracts;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ExternalSecurityGroups;

class GetExternalSecurityGroupProvidersRequestHandler : IHandleRequest<GetExternalSecurityGroupProvidersRequest, GetExternalSecurityGroupProvidersResponse>
{
    readonly IEnumerable<IAuthenticationProviderWithGroupSupport> authenticationProvidersWithGroupSupport;

    public GetExternalSecurityGroupProvidersRequestHandler(IEnumerable<IAuthenticationProviderWithGroupSupport> authenticationProvidersWithGroupSupport)
    {
        this.authenticationProvidersWithGroupSupport = authenticationProvidersWithGroupSupport;
    }

    public async Task<GetExternalSecurityGroupProvidersResponse> Handle(GetExternalSecurityGroupProvidersRequest request, CancellationToken cancellationToken)
    {
        // Nothing is actually awaited here; this line only keeps the async signature that the
        // handler interface expects.
        await Task.CompletedTask;

        // ToList evaluates the query now, so the response holds a fixed list. If no provider is
        // enabled, the list is empty rather than null.
        return new GetExternalSecurityGroupProvidersResponse(
            authenticationProvidersWithGroupSupport
                .Where(p => p.IsEnabled)
                .Select(p => p.GetGroupLookupElement())
                .Where(x => x is not null)
                .ToList());
    }
}
