/*
 * Exposes an HTTP POST endpoint that creates an OIDC identity for a service account. The bound
 * command goes through the mediator's Do pipeline, and the action answers with a Created result
 * that points at the new identity.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ServiceAccountOidcIdentities;

public class CreateServiceAccountOidcIdentityController(
    IMediator mediator) : SystemScopedApiController
{
    [HttpPost("serviceaccounts/{serviceAccountId}/oidcidentities/create/v1")]
    public async Task<CreatedResult<CreateServiceAccountOidcIdentityResponseV1>> CreateServiceAccountOidcIdentity(CreateServiceAccountOidcIdentityCommandV1 command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<CreateServiceAccountOidcIdentityCommandV1, CreateServiceAccountOidcIdentityResponseV1>(command, cancellationToken);
        // The Location link joins the command's ServiceAccountId with the Id the handler returned.
        // For example, ServiceAccountId A and Id B give
        // ~/api/serviceaccounts/A/oidcidentities/B/v1, where the leading ~ makes the path relative
        // to the application root.
        return Created($"~/api/serviceaccounts/{command.ServiceAccountId}/oidcidentities/{response.Id}/v1", response);
    }
}
