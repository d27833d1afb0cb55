/*
 * Handles a DELETE on projectgroups/{id} by passing the bound delete command to the mediator and
 * awaiting it.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ProjectGroups;

namespace CalvaDor.Web.Controllers.ProjectGroups
{
    public class DeleteProjectGroupController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteProjectGroupController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The action returns a plain Task, so the DeleteProjectGroupResponse from the mediator is
        /// dropped and the reply has no body.
        /// </summary>
        [HttpDelete("projectgroups/{id}")]
        public async Task DeleteProjectGroup(DeleteProjectGroupCommand command, CancellationToken cancellationToken)
            => await mediator.Do<DeleteProjectGroupCommand, DeleteProjectGroupResponse>(command, cancellationToken);
    }
}
