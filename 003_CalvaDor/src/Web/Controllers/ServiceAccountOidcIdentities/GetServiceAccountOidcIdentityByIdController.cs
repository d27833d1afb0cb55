/*
 * Exposes an HTTP GET endpoint that fetches one OIDC identity, addressed by serviceAccountId and
 * id in the route. The bound request is handed to the mediator's Request pipeline and its response
 * is returned unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServiceAccountOidcIdentities;

public class GetServiceAccountOidcIdentityByIdController(
    IMediator mediator) : SystemScopedApiController
{
    [HttpGet("serviceaccounts/{serviceAccountId}/oidcidentities/{id}/v1")]
    public async Task<GetServiceAccountOidcIdentityByIdResponseV1> GetServiceAccountOidcIdentityById(GetServiceAccountOidcIdentityByIdRequestV1 request, CancellationToken cancellationToken)
    {
        // What happens for an unknown id, whether an error or an empty response, is decided by the
        // handler, since this action adds no checks of its own.
        return await mediator.Request<GetServiceAccountOidcIdentityByIdRequestV1, GetServiceAccountOidcIdentityByIdResponseV1>(request, cancellationToken);
    }
}
