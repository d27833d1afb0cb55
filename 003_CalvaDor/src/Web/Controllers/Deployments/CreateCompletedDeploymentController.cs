/*
 * Creates a deployment in a completed state through the mediator. The controller is marked with
 * TestController and hidden from API exploration by IgnoreApi. It answers with a created result
 * whose location is the new deployment's Self link.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Controllers.Deployments
{
    [TestController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CreateCompletedDeploymentController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public CreateCompletedDeploymentController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("test/deployments/completed")]
        public async Task<CreatedResult<CreateCompletedDeploymentResponse>> CreateCompletedDeployment(
            CreateCompletedDeploymentCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateCompletedDeploymentCommand, CreateCompletedDeploymentResponse>(command, cancellationToken);
            
            // The Self link is cast to string before Url.Content resolves any ~/ prefix against
            // the app's base path.
            return Created(Url.Content((string)response.Deployment.Links["Self"]), response);
        }
    }
}
