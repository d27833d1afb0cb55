/*
 * Exposes a POST endpoint that forwards ResetGitHubAppRegistrationCommand to the mediator's Do
 * call and returns ResetGitHubAppRegistrationResponse unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class ResetGitHubAppRegistrationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ResetGitHubAppRegistrationController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// The action does no validation and catches nothing, so whatever the handler decides or
        /// throws reaches the caller through ASP.NET Core.
        /// </summary>
        [HttpPost("github/reset-registration")]
        public async Task<ResetGitHubAppRegistrationResponse> ResetGitHubAppRegistration([IgnoreBindParameter] ResetGitHubAppRegistrationCommand command,
            CancellationToken cancellationToken) =>
            await mediator.Do<ResetGitHubAppRegistrationCommand, ResetGitHubAppRegistrationResponse>(command, cancellationToken);
    }
}
