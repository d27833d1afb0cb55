/*
 * Lists a project's Git tags by sending the bound request to the mediator and returning only the
 * resource collection from the reply. No decoding happens here, because no tag name is taken from
 * the route.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Controllers.Branches
{
    public class GetTagsByProjectController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetTagsByProjectController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Shares the projects/{projectId}/git/tags prefix with the single-tag lookup, which adds a
        /// {tagName} segment.
        /// </summary>
        [HttpGet("projects/{projectId}/git/tags")]
        public async Task<ResourceCollection<GitTagResource>> GetTagsByProject(GetTagsByProjectRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Resource;
        }
    }
}
