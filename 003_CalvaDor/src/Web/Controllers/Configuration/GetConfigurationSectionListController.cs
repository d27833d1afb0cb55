/*
 * Serves GET configuration with every configuration section. The bound request goes to the
 * mediator, and only the response's Resource, a ResourceCollection of ConfigurationSection, is
 * returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration
{
    public class GetConfigurationSectionListController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetConfigurationSectionListController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("configuration")]
        public async Task<ResourceCollection<ConfigurationSection>> GetConfigurationSectionList(GetConfigurationSectionListRequest request, CancellationToken cancellationToken)
        {
            // ASP.NET Core ties the cancellation token to the request-abort signal, so a client
            // disconnecting can cancel the mediator call before the collection is built.
            return (await mediator.Request(request, cancellationToken)).Resource;
        }
    }
}
