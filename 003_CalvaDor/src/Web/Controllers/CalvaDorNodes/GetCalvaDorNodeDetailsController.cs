using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.CalvaDorNodes
{
    /// <summary>
    /// Provides information about a specific server node
    /// </summary>
    public class GetCalvaDorNodeDetailsController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetCalvaDorNodeDetailsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Returns the details for a specified server node
        /// </summary>
        /// <returns>A server node with specified details.</returns>
        [HttpGet("calvadornodes/{id}/details")]
        public async Task<CalvaDorNodeDetailsResource> GetCalvaDorNodeDetails(GetCalvaDorNodeDetailsRequest request, CancellationToken cancellationToken)
        {
            // This action only returns the details resource that the handler produced.
            var response = await mediator.Request<GetCalvaDorNodeDetailsRequest, GetCalvaDorNodeDetailsResponse>(request, cancellationToken);
            return response.CalvaDorNodeDetailsResource;
        }
    }
}
