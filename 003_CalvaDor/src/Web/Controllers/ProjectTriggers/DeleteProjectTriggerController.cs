/*
 * Deletes a project trigger by the flat or the project-nested route and returns the mediator's
 * delete response unchanged as the action result.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ProjectTriggers
{
    public class DeleteProjectTriggerController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteProjectTriggerController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [NoBody]
        [HttpDelete("projecttriggers/{id}")]
        [HttpDelete("projects/{projectId}/triggers/{id}")]
        public async Task<DeleteProjectTriggerResponse> DeleteProjectTrigger(DeleteProjectTriggerCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do(command, cancellationToken);
        }
    }
}
