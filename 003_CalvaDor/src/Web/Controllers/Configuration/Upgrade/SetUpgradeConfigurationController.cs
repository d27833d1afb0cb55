/*
 * Handles PUT upgradeconfiguration by sending the bound SetUpgradeConfigurationCommand through the
 * mediator's Do and returning the resulting UpgradeConfigurationResource.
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
    public class SetUpgradeConfigurationController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public SetUpgradeConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("upgradeconfiguration")]
        public async Task<UpgradeConfigurationResource> SetUpgradeConfiguration(SetUpgradeConfigurationCommand command, CancellationToken cancellationToken)
        {
            // Returning Resource gives the PUT and GET on this route the same response type, so a
            // client reads the result of its update in the same shape as a plain read.
            return (await mediator.Do(command, cancellationToken)).Resource;
        }
    }
}
