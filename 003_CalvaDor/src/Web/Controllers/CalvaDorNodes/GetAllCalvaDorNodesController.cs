/*
 * Serves a GET endpoint that lists CalvaDor nodes. The bound request goes to the mediator as a
 * read, and only the resource collection inside the response reaches the caller.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CalvaDorNodes
{
    public class GetAllCalvaDorNodesController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetAllCalvaDorNodesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Returns all CalvaDor nodes
        /// </summary>
        /// <returns>A collection of CalvaDor nodes.</returns>
        [HttpGet("calvadornodes/all")]
        public async Task<IReadOnlyCollection<CalvaDorNodeResource>> GetAllCalvaDorNodes(GetAllCalvaDorNodesRequest request, CancellationToken cancellationToken)
        {
            // The "all" segment is a literal, so ASP.NET Core routing matches it ahead of the
            // parameterized "calvadornodes/{id}" template. A GET to calvadornodes/all therefore
            // reaches this action, not the by-id lookup.
            var response = await mediator.Request<GetAllCalvaDorNodesRequest, GetAllCalvaDorNodesResponse>(request, cancellationToken);
            return response.CalvaDorNodeResources;
        }
    }
}
