/*
 * Serves reads of a project's deployment settings by handing the bound request to the injected
 * mediator and returning only the resource from its response. The two routes split on storage: the
 * plain project route asks for the database copy, and the route with a gitRef segment asks for the
 * version held in Git under that reference.
 */
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentSettings;
using CalvaDor.MessageContracts.Features.Projects;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.DeploymentSettings
{
    public class GetDeploymentSettingsController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetDeploymentSettingsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/deploymentsettings")]
        public async Task<DeploymentSettingsResource> GetDeploymentSettingsInDatabase(GetDeploymentSettingsInDatabaseRequest request, CancellationToken cancellationToken)
        {
            // This method never reads projectId itself. Any route value the handler needs comes
            // from the bound request object.
            var response = await mediator.Request<GetDeploymentSettingsInDatabaseRequest, GetDeploymentSettingsInDatabaseResponse>(request, cancellationToken);
            return response.Resource;
        }

        [HttpGet("projects/{projectId}/{gitRef}/deploymentsettings")]
        public async Task<DeploymentSettingsResource> GetDeploymentSettingsInGit(GetDeploymentSettingsInGitRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetDeploymentSettingsInGitRequest, GetDeploymentSettingsInGitResponse>(request, cancellationToken);
            return response.Resource;
        }
    }
}
