/*
 * Accepts raw artifact content on PUT artifacts/{id}/content. Instead of binding a command from
 * the body, the action builds UploadArtifactContentCommand itself from the current space id, the
 * route id and the request body stream. It then answers 204 No Content.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Artifacts.MessageContracts;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.Artifacts
{
    public class UploadArtifactContentController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        /// <summary>
        /// Lazy, so the space partition is resolved only when an upload runs, not when the
        /// controller is constructed.
        /// </summary>
        readonly Lazy<ISpacePartition> spacePartition;

        public UploadArtifactContentController(IMediator mediator, Lazy<ISpacePartition> spacePartition)
        {
            this.mediator = mediator;
            this.spacePartition = spacePartition;
        }

        [HttpPut("artifacts/{id}/content")]
        [SwaggerOperation(OperationId = "updateArtifactContent",
                    Description = "Sets the content associated with an artifact.")]
        [SwaggerResponse(statusCode: StatusCodes.Status204NoContent, description: "The content was successfully uploaded.")]
        public async Task<NoContentResult> UploadArtifactContent([SwaggerParameter("ID of the artifact")] string id, CancellationToken cancellationToken)
        {
            // Buffering makes the body stream seekable, so the handler can rewind or reread it;
            // the unbuffered request stream is forward-only.
            Request.EnableBuffering();
            // The body is passed as the live request stream, so the handler reads it while the
            // request is still open.
            var command = new UploadArtifactContentCommand(spacePartition.Value.GetSpaceId(), id, Request.Body);
            await mediator.Do(command, cancellationToken);
            return new NoContentResult();
        }
    }
}
