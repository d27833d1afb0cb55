/*
 * Handles a POST that creates a project group. The bound command goes to the mediator, and the new
 * resource comes back in a Created response whose location is taken from the resource's own Self
 * link.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Octopus.Core.Resources.Projects;

namespace CalvaDor.Web.Controllers.ProjectGroups
{
    public class CreateProjectGroupController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateProjectGroupController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("projectgroups")]
        public async Task<CreatedResult<ProjectGroupResource>> CreateProjectGroup(CreateProjectGroupCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateProjectGroupCommand, CreateProjectGroupResponse>(command, cancellationToken);
            // Reads the Self link from the resource's links and passes it through Url.Content,
            // which turns a leading ~ into the application base path and leaves other strings as
            // they are.
            var location = Url.Content(response.Resource.Links["Self"].ToString());
            return Created(location, response.Resource);
        }
    }
}
