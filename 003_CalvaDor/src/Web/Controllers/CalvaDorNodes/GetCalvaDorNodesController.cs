/*
 * Serves the GET "calvadornodes" listing. The request parameter is marked with
 * StringDelimitedByCommaSupportEnabled for its Ids property. Because it uses nameof, renaming Ids
 * keeps the attribute in step at compile time. The mediator handles the read, and the
 * ResourceCollection from its response is returned as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.CalvaDorNodes
{
    /// <summary>
    /// Provides information about CalvaDor nodes.
    /// </summary>
    public class GetCalvaDorNodesController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetCalvaDorNodesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Returns CalvaDor nodes.
        /// </summary>
        /// <returns>A list of CalvaDor nodes.</returns>
        [HttpGet("calvadornodes")]
        public async Task<ResourceCollection<Core.Resources.CalvaDorNodeResource>> GetCalvaDorNodes([StringDelimitedByCommaSupportEnabled(nameof(GetCalvaDorNodesRequest.Ids))] GetCalvaDorNodesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetCalvaDorNodesRequest, GetCalvaDorNodesResponse>(request, cancellationToken);
            // Despite its singular name, the response's CalvaDorNodeResource property holds the
            // whole ResourceCollection, not one node.
            return response.CalvaDorNodeResource;
        }
    }
}
