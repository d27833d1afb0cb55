/*
 * Returns the snapshot template of a runbook process through either of two GET routes, one with a
 * projectId segment and one without, both bound to the same request type. The mediator produces
 * the reply, and its Resource is returned as is, so the body may be null. CS0618 warnings for use
 * of obsolete members are turned off for the whole file.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.Extensibility.Web.Extensions;
using Octopus.Core.Features.Runbooks.MessageContracts;

#pragma warning disable CS0618

namespace CalvaDor.Web.Controllers.RunbookProcesses
{
    public class GetRunbookProcessSnapshotTemplateController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Get runbook process snapshot template
        /// Returns the runbook run template.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        [HttpGet("projects/{projectId}/runbookProcesses/{id}/runbookSnapshotTemplate")]
        [HttpGet("runbookProcesses/{id}/runbookSnapshotTemplate")]
        public async Task<RunbookSnapshotTemplateResource?> GetRunbookProcessSnapshotTemplate(GetRunbookProcessSnapshotTemplateRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookProcessSnapshotTemplateRequest, GetRunbookProcessSnapshotTemplateResponse>(request, cancellationToken);
            return response.Resource;
        }
    }
}
