/*
 * Searches external authentication providers for users through a GET. The bound request goes to
 * the mediator, and its response is returned unchanged; the action adds no filtering or shaping of
 * its own.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users;

public class SearchExternalAuthenticationProvidersController : SystemScopedApiController
{
    readonly IMediator mediator;

    public SearchExternalAuthenticationProvidersController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Every search criterion arrives in the bound request object, and this action reads nothing
    /// else from the HTTP request.
    /// </summary>
    [HttpGet("users/external-search")]
    public async Task<SearchExternalAuthenticationProvidersResponse> SearchExternalAuthenticationProviders(SearchExternalAuthenticationProvidersRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
