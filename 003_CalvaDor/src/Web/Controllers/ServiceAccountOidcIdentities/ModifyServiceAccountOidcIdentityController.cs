/*
 * Exposes an HTTP PUT endpoint that updates an existing OIDC identity of a service account by
 * sending the bound command through the mediator's Do pipeline. Unlike the create endpoint, it
 * returns the handler's response as the body rather than a Created result.
 */
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Http;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.ServiceAccountOidcIdentities;

public class ModifyServiceAccountOidcIdentityController(
    IMediator mediator) : SystemScopedApiController
{
    [HttpPut("serviceaccounts/{serviceAccountId}/oidcidentities/{id}/v1")]
    public async Task<ModifyServiceAccountOidcIdentityResponseV1> ModifyServiceAccountOidcIdentity(ModifyServiceAccountOidcIdentityCommandV1 command, CancellationToken cancellationToken)
    {
        return await mediator.Do<ModifyServiceAccountOidcIdentityCommandV1, ModifyServiceAccountOidcIdentityResponseV1>(command, cancellationToken);
    }
}
