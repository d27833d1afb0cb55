/*
 * Serves GET upgradeconfiguration by forwarding the bound request to the mediator and returning
 * the UpgradeConfigurationResource from the response's Resource. SetUpgradeConfigurationController
 * handles PUT on the same route.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Upgrade.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration.Upgrade
{
    public class GetUpgradeConfigurationController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetUpgradeConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("upgradeconfiguration")]
        public async Task<UpgradeConfigurationResource> GetUpgradeConfiguration(GetUpgradeConfigurationRequest request, CancellationToken cancellationToken)
        {
            // Unwrapping here makes the response body the resource itself, the same type the PUT
            // on this route returns.
            return (await mediator.Request(request, cancellationToken)).Resource;
        }
    }
}
