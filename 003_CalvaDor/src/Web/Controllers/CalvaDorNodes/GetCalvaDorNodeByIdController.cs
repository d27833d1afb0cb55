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
    /// Provides actions to retrieve information about an CalvaDor node
    /// </summary>
    public class GetCalvaDorNodeByIdController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetCalvaDorNodeByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Returns the CalvaDor node with the specified ID.
        /// </summary>
        /// <returns>The CalvaDor node.</returns>
        [HttpGet("calvadornodes/{id}")]
        public async Task<CalvaDorNodeResource> GetCalvaDorNodeById(GetCalvaDorNodeByIdRequest request, CancellationToken cancellationToken)
        {
            // The handler resolves the node, so this action only unwraps the resource from the
            // response.
            var response = await mediator.Request<GetCalvaDorNodeByIdRequest, GetCalvaDorNodeByIdResponse>(request, cancellationToken);
            return response.CalvaDorNodeResource;
        }
    }
}
