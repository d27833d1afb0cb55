/*
 * Runs the versioned snapshot-variables command for a release and returns the ReleaseResource held
 * in the result's Resource property.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.Releases
{
    public class UpdateReleaseVariablesSnapshotController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public UpdateReleaseVariablesSnapshotController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("releases/{releaseId}/snapshot-variables")]
        public async Task<ReleaseResource> UpdateReleaseVariablesSnapshot(UpdateReleaseVariablesSnapshotCommandV1 command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do(command, cancellationToken);
            return result.Resource;
        }
    }
}
