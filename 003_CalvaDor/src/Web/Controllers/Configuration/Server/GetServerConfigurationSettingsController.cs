/*
 * Serves GET serverconfiguration/settings by sending the request through the mediator's Request
 * path. It returns the response's Resource as a read-only list of
 * ServerConfigurationSettingsResource items rather than a single resource.
 */
#nullable enable
using System.Collections.Generic;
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
    public class GetServerConfigurationSettingsController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetServerConfigurationSettingsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("serverconfiguration/settings")]
        public async Task<IReadOnlyList<ServerConfigurationSettingsResource>> GetServerConfigurationSettings(GetServerConfigurationSettingsRequest request, CancellationToken cancellationToken)
            => (await mediator. Request<GetServerConfigurationSettingsRequest, GetServerConfigurationSettingsResponse>(request, cancellationToken)).Resource;
    }
}
