/*
 * Exposes two POST actions that send the same RefreshRunbookSnapshotVariablesCommand through
 * mediator.Do and differ only in what they return. The legacy routes unwrap the reply to its
 * Resource. The v1 route returns the whole response object, so any other fields on it reach the
 * caller.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class RefreshRunbookSnapshotVariablesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public RefreshRunbookSnapshotVariablesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The legacy routes exist with and without the project prefix, but the v1 route below is
        /// declared only with the prefix.
        /// </summary>
        [HttpPost("projects/{projectId}/runbookSnapshots/{id}/snapshot-variables")]
        [HttpPost("runbookSnapshots/{id}/snapshot-variables")]
        [NoBody]
        public async Task<RunbookSnapshotResource> RefreshRunbookSnapshotVariables_Legacy(RefreshRunbookSnapshotVariablesCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<RefreshRunbookSnapshotVariablesCommand, RefreshRunbookSnapshotVariablesResponse>(command, cancellationToken);
            return response.Resource;
        }

        [HttpPost("projects/{projectId}/runbookSnapshots/{id}/snapshot-variables/v1")]
        public async Task<RefreshRunbookSnapshotVariablesResponse> RefreshRunbookSnapshotVariables(RefreshRunbookSnapshotVariablesCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<RefreshRunbookSnapshotVariablesCommand, RefreshRunbookSnapshotVariablesResponse>(command, cancellationToken);
        }
    }
}
