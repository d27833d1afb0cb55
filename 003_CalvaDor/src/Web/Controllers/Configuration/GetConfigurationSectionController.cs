/*
 * Serves GET configuration/{id} by handing the bound request to the mediator and returning only
 * the Resource of its response, so clients receive a ConfigurationSection rather than the response
 * wrapper.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration
{
    public class GetConfigurationSectionController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetConfigurationSectionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("configuration/{id}")]
        public async Task<ConfigurationSection> GetConfigurationSection(GetConfigurationSectionRequest request, CancellationToken cancellationToken)
        {
            // The {id} route value can reach the handler only by binding into the request object,
            // since it is the action's one parameter besides the token.
            return (await mediator.Request(request, cancellationToken)).Resource;
        }
    }
}
