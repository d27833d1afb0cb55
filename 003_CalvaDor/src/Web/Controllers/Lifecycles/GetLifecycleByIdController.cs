/*
 * Fetches one lifecycle by id over HTTP GET through the mediator's V1 request and response
 * contracts and returns only the response's Lifecycle.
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
    public class GetLifecycleByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetLifecycleByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The {id} segment is a route value that the V1 request can bind from.
        /// </summary>
        [HttpGet("lifecycles/{id}")]
        public async Task<LifecycleResource> GetLifecycleById(GetLifecycleByIdRequestV1 request, CancellationToken cancellationToken)
        {
            // Changing the parameter type means changing the first type argument too, since the
            // argument must convert to it.
            var response = await mediator.Request<GetLifecycleByIdRequestV1, GetLifecycleByIdResponseV1>(request, cancellationToken);
            return response.Lifecycle;
        }
    }
}
