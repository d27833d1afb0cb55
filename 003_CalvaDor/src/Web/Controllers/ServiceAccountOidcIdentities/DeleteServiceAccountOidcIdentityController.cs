/*
 * Exposes an HTTP DELETE endpoint that removes one OIDC identity of a service account, addressed
 * by the serviceAccountId and id route segments, by sending the bound command through the
 * mediator's Do pipeline.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServiceAccountOidcIdentities;

public class DeleteServiceAccountOidcIdentityController(
    IMediator mediator) : SystemScopedApiController
{
    [HttpDelete("serviceaccounts/{serviceAccountId}/oidcidentities/{id}/v1")]
    public async Task<DeleteServiceAccountOidcIdentityResponseV1> DeleteServiceAccountOidcIdentity(DeleteServiceAccountOidcIdentityCommandV1 command, CancellationToken cancellationToken)
    {
        // The handler's response is returned unchanged and becomes the body, unlike the create
        // endpoint, which wraps its response in a Created result.
        return await mediator.Do<DeleteServiceAccountOidcIdentityCommandV1, DeleteServiceAccountOidcIdentityResponseV1>(command, cancellationToken);
    }
}
