/*
 * Adds a defect to a release. The bound command, which can take releaseId from the route, goes
 * through the mediator's Do, and only the Defect from the response is returned.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Releases
{
    public class CreateReleaseDefectController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public CreateReleaseDefectController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Unlike release creation, this action returns no Created result, so the defect comes back
        /// with the framework's default success status.
        /// </summary>
        [HttpPost("releases/{releaseId}/defects")]
        public async Task<DefectResource> CreateReleaseDefect(CreateReleaseDefectCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateReleaseDefectCommand, CreateReleaseDefectResponse>(command, cancellationToken);
            return response.Defect;
        }
    }
}
