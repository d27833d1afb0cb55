/*
 * Serves GET serverconfiguration. The request passes through the mediator's Request path, and only
 * the ServerConfigurationResource in the response's Resource property is returned.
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
    public class GetServerConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetServerConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// SetServerConfigurationController answers PUT on this same route with the same resource
        /// type, while serverconfiguration/settings returns a list of setting resources instead.
        /// </summary>
        [HttpGet("serverconfiguration")]
        public async Task<ServerConfigurationResource> GetServerConfiguration(GetServerConfigurationRequest request, CancellationToken cancellationToken)
            => (await mediator. Request<GetServerConfigurationRequest, GetServerConfigurationResponse>(request, cancellationToken)).Resource;
    }
}
