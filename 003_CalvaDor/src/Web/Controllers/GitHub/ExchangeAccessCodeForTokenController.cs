/*
 * Exposes a POST endpoint that passes ExchangeAccessCodeForTokenCommand through the mediator and
 * returns the handler's ExchangeAccessCodeForTokenResponse as the body, with no work done in the
 * controller itself.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    /// <summary>
    /// Derives from SystemScopedApiController, like every github/user/app route in this folder,
    /// whereas every github/connections route here derives from SpaceScopedApiController.
    /// </summary>
    [ExperimentalApi]
    public class ExchangeAccessCodeForTokenController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ExchangeAccessCodeForTokenController(IMediator mediator) =>
            this.mediator = mediator;

        [HttpPost("github/user/app/exchange-access-code")]
        public async Task<ExchangeAccessCodeForTokenResponse> ExchangeAccessCodeForToken([IgnoreBindParameter] ExchangeAccessCodeForTokenCommand command,
            CancellationToken cancellationToken) =>
            await mediator.Do<ExchangeAccessCodeForTokenCommand, ExchangeAccessCodeForTokenResponse>(command, cancellationToken);
    }
}
