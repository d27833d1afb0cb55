/*
 * Exposes one action under two POST routes, configuration/versioncontrol/clear-cache and its /v1
 * form. Both send a ClearGitCacheCommand to the mediator and return its ClearGitCacheResponse
 * unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Configuration.VersionControl
{
    public class ClearGitCacheController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public ClearGitCacheController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Stacking HttpPost attributes maps both paths to this one action, so any change to the
        /// method affects both routes at once.
        /// </summary>
        [HttpPost("configuration/versioncontrol/clear-cache")]
        [HttpPost("configuration/versioncontrol/clear-cache/v1")]
        public async Task<ClearGitCacheResponse> ClearGitCache(ClearGitCacheCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
