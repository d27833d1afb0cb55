/*
 * Replaces a project trigger through PUT on either the flat or the project-nested route, running
 * the modify command through the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTriggers
{
    public class ModifyProjectTriggerController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyProjectTriggerController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("projecttriggers/{id}")]
        [HttpPut("projects/{projectId}/triggers/{id}")]
        public async Task<Core.Resources.ProjectTriggerResource> ModifyProjectTrigger(ModifyProjectTriggerCommand command, CancellationToken cancellationToken)
        {
            // Only the updated ProjectTriggerResource is returned, not a created result, so
            // callers read the trigger's new state from the response body.
            var result = await mediator.Do(command, cancellationToken);
            return result.ProjectTriggerResource;
        }
    }
}
