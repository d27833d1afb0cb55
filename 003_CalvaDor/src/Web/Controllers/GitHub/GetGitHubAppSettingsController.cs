/*
 * Exposes a GET endpoint that returns the GetGitHubAppSettingsResponse produced by the mediator
 * handler for GetGitHubAppSettingsRequest.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class GetGitHubAppSettingsController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetGitHubAppSettingsController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// The action awaits the mediator and returns the result directly, so exceptions from the
        /// handler reach ASP.NET Core, because nothing here catches them.
        /// </summary>
        [HttpGet("github/app/settings")]
        public async Task<GetGitHubAppSettingsResponse> GetGitHubAppSettings([IgnoreBindParameter] GetGitHubAppSettingsRequest request,
            CancellationToken cancellationToken) =>
            await mediator.Request<GetGitHubAppSettingsRequest, GetGitHubAppSettingsResponse>(request, cancellationToken);
    }
}
