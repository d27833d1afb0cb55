/*
 * Creates releases through two POST endpoints, each sending its bound command through the
 * mediator's Do and answering with a created result. The first returns the full ReleaseResource
 * and takes its location from the resource's own Self link. The V1 endpoint returns the V1
 * response and builds its location from the command's SpaceId and the returned ReleaseId.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.Releases
{
    public class CreateReleaseController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public CreateReleaseController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("releases")]
        public async Task<CreatedResult<ReleaseResource>> CreateRelease(CreateReleaseCommand command, CancellationToken cancellationToken)
        {
            var response =
                await mediator.Do<CreateReleaseCommand, CreateReleaseResponse>(command, cancellationToken);
            // Url.Content turns a Self link that starts with ~/ into a path under the
            // application's path base before it becomes the location.
            return this.Created(Url.Content(response.Release.Links["Self"].ToString()), response.Release);
        }

        [HttpPost("releases/create/v1")]
        public async Task<CreatedResult<CreateReleaseResponseV1>> CreateRelease(CreateReleaseCommandV1 command, CancellationToken cancellationToken)
        {
            var response =
                await mediator.Do<CreateReleaseCommandV1, CreateReleaseResponseV1>(command, cancellationToken);
            // SpaceId is read from the command, while the release id comes from the response.
            return this.Created($"~/api/{command.SpaceId}/releases/{response.ReleaseId}", response);
        }
    }
}
