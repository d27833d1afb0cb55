/*
 * Returns the supported worker pool types at workerpools/supportedtypes by forwarding the bound
 * request to the mediator and unwrapping the Resource from its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class GetWorkerPoolSupportedTypesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetWorkerPoolSupportedTypesController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// The literal "supportedtypes" segment outranks the {id} parameter in ASP.NET Core
        /// routing, so this request is not treated as a lookup of a pool by id.
        /// </summary>
        [HttpGet("workerpools/supportedtypes")]
        public async Task<WorkerPoolSupportedTypesResource> GetWorkerPoolSupportedTypes(
            GetWorkerPoolSupportedTypesRequest request, CancellationToken cancellationToken)
        {
            // Only Resource is taken from the response.
            var response = await mediator.Request<GetWorkerPoolSupportedTypesRequest, GetWorkerPoolSupportedTypesResponse>(request, cancellationToken);
            return response.Resource;
        }
    }
}
