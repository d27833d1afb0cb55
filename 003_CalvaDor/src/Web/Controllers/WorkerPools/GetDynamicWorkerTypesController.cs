/*
 * Returns the dynamic worker types at workerpools/dynamicworkertypes by forwarding the bound
 * request to the mediator and unwrapping the Resource from its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class GetDynamicWorkerTypesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetDynamicWorkerTypesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Documents a 500 response for when the Dynamic Worker service cannot be reached. The
        /// action itself does not catch that case, so the error comes straight out of the mediator
        /// call.
        /// </summary>
        [OpenApiResponse(StatusCodes.Status500InternalServerError, "Unable to connect to the Dynamic Worker service")]
        [HttpGet("workerpools/dynamicworkertypes")]
        public async Task<WorkerPoolDynamicWorkerTypesResource> GetDynamicWorkerTypes(
            GetDynamicWorkerTypesRequest request, CancellationToken cancellationToken)
        {
            // The literal "dynamicworkertypes" segment takes routing precedence over
            // workerpools/{id}, so it never reaches the by-id controller.
            var response = await mediator.Request<GetDynamicWorkerTypesRequest, GetDynamicWorkerTypesResponse>(request, cancellationToken);
            return response.Resource;
        }
    }
}
