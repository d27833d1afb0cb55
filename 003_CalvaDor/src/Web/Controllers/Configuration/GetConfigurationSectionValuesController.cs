/*
 * Serves GET configuration/{id}/values by sending the bound request through the mediator and
 * returning the response's Resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration
{
    public class GetConfigurationSectionValuesController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetConfigurationSectionValuesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("configuration/{id}/values")]
        public async Task<object> GetConfigurationSectionValues(GetConfigurationSectionValuesRequest request, CancellationToken cancellationToken)
        {
            // Because the return type is object, the written JSON follows the runtime type of the
            // Resource instead of a fixed contract; the PUT on this route likewise accepts an
            // untyped body.
            return (await mediator.Request(request, cancellationToken)).Resource;
        }
    }
}
