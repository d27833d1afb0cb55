/*
 * Lists a release's deployments on the BFF surface as a ResourceCollection of DeploymentResource,
 * unwrapped from the mediator's response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.Releases.Deployments.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Web.Controllers.Releases.Bff
{
    public class GetUnpaginatedReleaseDeploymentsBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetUnpaginatedReleaseDeploymentsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("releases/{releaseId}/deployments")]
        public async Task<ResourceCollection<DeploymentResource>> GetUnpaginatedReleaseDeploymentsBff(GetUnpaginatedReleaseDeploymentsBffRequest request, CancellationToken cancellationToken)
        {
            // The await is wrapped in parentheses so that Deployments is read from the completed
            // response rather than from the task; without them the member access would bind to the
            // task and the code would not compile.
            return (await mediator.Request(request, cancellationToken)).Deployments;
        }
    }
}
