/*
 * Starts a bulk deployment by sending the bound command to the mediator. It answers with a created
 * result built from the handler's Location and the whole response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Deployments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Deployments.Bff
{
    public class CreateBulkDeploymentBffController : SpaceScopedBffController
    {
        private readonly IMediator mediator;

        public CreateBulkDeploymentBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("bulkdeployment")]
        public async Task<CreatedResult<CreateBulkDeploymentBffResponse>> CreateBulkDeploymentBff(CreateBulkDeploymentBffCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator!.Do<CreateBulkDeploymentBffCommand, CreateBulkDeploymentBffResponse>(command, cancellationToken);
            // Url.Content turns an app-relative path starting with ~/ into one under the app's
            // base path and leaves other values unchanged.
            return new CreatedResult<CreateBulkDeploymentBffResponse>(Url.Content(response.Location), response);
        }
    }
}
