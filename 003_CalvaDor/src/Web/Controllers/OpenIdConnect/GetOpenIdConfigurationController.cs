/*
 * Publishes the OpenID Connect discovery document at its standard well-known path. AllowAnonymous
 * lets callers reach it without authenticating. The document is fetched from the mediator as a
 * read and returned directly.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.OpenIdConfigurations.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.OpenIdConnect;

[AllowAnonymous]
public class GetOpenIdConfigurationController(IMediator mediator) : SystemScopedApiController
{
    /// <summary>
    /// The leading "/" makes this template absolute, so any controller-level route prefix is
    /// ignored and the path stays at the host root.
    /// </summary>
    [HttpGet("/.well-known/openid-configuration")]
    public async Task<GetOpenIdConfigurationResponse> GetOpenIdConfiguration(GetOpenIdConfigurationRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetOpenIdConfigurationRequest, GetOpenIdConfigurationResponse>(request, cancellationToken);
    }
}
