/*
 * Returns the variable sets held by a runbook snapshot by asking the mediator for them and passing
 * back the array from its reply as the response body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class GetRunbookSnapshotVariablesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetRunbookSnapshotVariablesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Only a project-scoped route is declared, so a caller must name a project as well as the
        /// snapshot id.
        /// </summary>
        [HttpGet("projects/{projectId}/runbookSnapshots/{id}/variables")]
        public async Task<VariableSetResource[]> GetRunbookSnapshotVariables(GetRunbookSnapshotVariablesRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetRunbookSnapshotVariablesRequest, GetRunbookSnapshotVariablesResponse>(request, cancellationToken)).VariableSets;
        }
    }
}
