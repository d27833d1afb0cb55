/*
 * Asks every registered external user search provider for matches on a partial name. Only the
 * results of providers that report success are kept, and their values are returned together with
 * an empty link collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Users.MessageContracts;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Data;

namespace Octopus.Core.Features.Users;

public class SearchExternalAuthenticationProvidersRequestHandler : IHandleRequest<SearchExternalAuthenticationProvidersRequest, SearchExternalAuthenticationProvidersResponse>
{
    readonly IEnumerable<ICanSearchExternalUsers> userSearchers;

    public SearchExternalAuthenticationProvidersRequestHandler(IEnumerable<ICanSearchExternalUsers> userSearchers)
    {
        this.userSearchers = userSearchers;
    }

    public async Task<SearchExternalAuthenticationProvidersResponse> Handle(SearchExternalAuthenticationProvidersRequest request, CancellationToken cancellationToken)
    {
        // This awaits an already completed task only so the method can be async; all the searching
        // below runs synchronously.
        await Task.CompletedTask;

        // We don't want to wait forever for plugins to return results, so just give the a maximum time to complete
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels when the caller's token cancels or after one minute, whichever
        // comes first. Providers stop only if they observe this token.
        cts.CancelAfter(TimeSpan.FromMinutes(1));

        // Results that are not ISuccessResult are dropped without any error, so a failing provider
        // simply contributes nothing.
        var succesfulResults = userSearchers.Select(p => p.Search(request.PartialName, cts.Token))
            .OfType<ISuccessResult<ExternalUserLookupResult>>()
            .Select(x => x.Value)
            .ToArray();

        var linkCollection = new CalvaDor.MessageContracts.LinkCollection();

        return new SearchExternalAuthenticationProvidersResponse(succesfulResults, linkCollection);
    }
}
