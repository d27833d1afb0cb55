/*
 * Handles PUT serverconfiguration. The bound SetServerConfigurationCommand goes to the mediator's
 * Do path, and the ServerConfigurationResource from the response is returned, the same type the
 * GET on this route yields.
 */
#nullable enable
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration.Server
{
    public class SetServerConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public SetServerConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("serverconfiguration")]
        public async Task<ServerConfigurationResource> SetServerConfiguration(SetServerConfigurationCommand command, CancellationToken cancellationToken)
            => (await mediator.Do<SetServerConfigurationCommand, SetServerConfigurationResponse>(command, cancellationToken)).Resource;
    }
}
