/*
 * Handles a PUT on an existing runbook snapshot: the bound command goes through mediator.Do, and
 * the Resource from the reply is returned to the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class ModifyRunbookSnapshotController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyRunbookSnapshotController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both routes share one action, and the project prefix is optional, as it is for the
        /// snapshot run template endpoint.
        /// </summary>
        [HttpPut("projects/{projectId}/runbookSnapshots/{id}")]
        [HttpPut("runbookSnapshots/{id}")]
        public async Task<RunbookSnapshotResource> Modify(ModifyRunbookSnapshotCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyRunbookSnapshotCommand, ModifyRunbookSnapshotResponse>(command, cancellationToken);
            return response.Resource;
        }
    }
}
