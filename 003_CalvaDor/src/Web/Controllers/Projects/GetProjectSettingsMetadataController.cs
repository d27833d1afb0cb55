/*
 * Returns the settings metadata for one project. It sends a GetProjectSettingsMetadataRequest to
 * the mediator and replies with only the list inside the response; both contracts are defined
 * under MessageContracts.
 */
using CalvaDor.Web.Controllers.Projects.MessageContracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects
{
    public class GetProjectSettingsMetadataController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectSettingsMetadataController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/metadata")]
        public async Task<List<ProjectSettingsMetadata>> GetProjectSettingsMetadata(GetProjectSettingsMetadataRequest request, CancellationToken cancellationToken)
            => (await mediator.Request<GetProjectSettingsMetadataRequest, GetProjectSettingsMetadataResponse>(request, cancellationToken)).ProjectSettingsMetadata;
    }
}
