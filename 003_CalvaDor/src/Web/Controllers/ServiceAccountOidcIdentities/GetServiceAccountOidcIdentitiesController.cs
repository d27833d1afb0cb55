/*
 * Exposes an HTTP GET endpoint that lists the OIDC identities of the service account named in the
 * route. The bound request goes through the mediator's Request pipeline, the read-side counterpart
 * of the Do calls used by the create, modify and delete endpoints.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServiceAccountOidcIdentities;

public class GetServiceAccountOidcIdentitiesController(
    IMediator mediator) : SystemScopedApiController
{
    [HttpGet("serviceaccounts/{serviceAccountId}/oidcidentities/v1")]
    public async Task<GetServiceAccountOidcIdentitiesResponseV1> GetServiceAccountOidcIdentities(GetServiceAccountOidcIdentitiesRequestV1 request, CancellationToken cancellationToken)
    {
        // Nothing is filtered or paged here, so any such behaviour belongs to the request contract
        // and its handler.
        return await mediator.Request<GetServiceAccountOidcIdentitiesRequestV1, GetServiceAccountOidcIdentitiesResponseV1>(request, cancellationToken);
    }
}
