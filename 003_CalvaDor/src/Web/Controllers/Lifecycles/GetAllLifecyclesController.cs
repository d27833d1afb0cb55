/*
 * Returns the lifecycle array from the mediator's response to the bound request over HTTP GET,
 * with the action marked DataVersionCacheEnabled for the Lifecycle model type.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Lifecycles
{
    public class GetAllLifecyclesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllLifecyclesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal "all" segment outranks the lifecycles/{id} template in attribute routing, so
        /// this path is never read as an id.
        /// </summary>
        [HttpGet("lifecycles/all")]
        [DataVersionCacheEnabled(typeof(Lifecycle))]
        public async Task<LifecycleResource[]> GetAllLifecycles(GetAllLifecyclesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetAllLifecyclesRequest, GetAllLifecyclesResponse>(request, cancellationToken);
            return response.Lifecycles;
        }
    }
}
