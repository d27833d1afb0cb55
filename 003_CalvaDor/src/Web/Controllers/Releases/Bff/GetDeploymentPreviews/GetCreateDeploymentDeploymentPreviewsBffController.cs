/*
 * Produces deployment previews for a release on the BFF surface. Although the action goes through
 * mediator.Request rather than Do, it is mapped to POST, and the mediator's response is returned
 * whole.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Releases.Bff.GetDeploymentPreviews
{
    public class GetCreateDeploymentDeploymentPreviewsBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetCreateDeploymentDeploymentPreviewsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        [HttpPost("releases/{releaseId}/deployments/previews")]
        public async Task<GetCreateDeploymentDeploymentPreviewsBffResponse> GetCreateDeploymentDeploymentPreviewsBff(GetCreateDeploymentDeploymentPreviewsBffRequest request, CancellationToken cancellationToken)
        {
            // Unlike most actions here, nothing is unwrapped: the full
            // GetCreateDeploymentDeploymentPreviewsBffResponse is the action's result.
            return await mediator.Request(request, cancellationToken );
        }
    }
}
