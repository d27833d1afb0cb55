/*
 * Updates a project with a PUT. The bound ModifyProjectCommand goes through the mediator's Do
 * path, and only the ProjectResource from its response is returned, so callers get the resource
 * without the wrapper.
 */
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects
{
    public class ModifyProjectController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyProjectController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("projects/{projectId}")]
        public async Task<ProjectResource> ModifyProject(ModifyProjectCommand command, CancellationToken cancellationToken) =>
            (await mediator.Do<ModifyProjectCommand, ModifyProjectResponse>(command, cancellationToken)).ProjectResource;
    }
}
