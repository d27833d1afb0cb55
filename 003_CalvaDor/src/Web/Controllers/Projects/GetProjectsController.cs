/*
 * Lists projects in a space. The bound request, whose Ids may arrive comma-delimited, goes to the
 * mediator, and only the Projects collection of its response is returned.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Projects
{
    public class GetProjectsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects")]
        public async Task<ResourceCollection<ProjectResource>> GetProjects([StringDelimitedByCommaSupportEnabled(nameof(GetProjectsRequest.Ids))] GetProjectsRequest request, CancellationToken cancellationToken) =>
            (await mediator.Request<GetProjectsRequest, GetProjectsResponse>(request, cancellationToken)).Projects;
    }
}
