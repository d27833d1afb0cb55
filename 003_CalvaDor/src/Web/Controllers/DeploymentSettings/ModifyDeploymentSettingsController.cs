/*
 * Accepts PUT updates to a project's deployment settings, passes each bound command to the
 * mediator and returns only the updated resource. The obsolete deploymentsettings/{projectId}
 * route and the projects/{projectId}/deploymentsettings route send the same database command to
 * the same handler. The route with a gitRef segment sends a separate Git command and response
 * pair.
 */
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentSettings;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.DeploymentSettings
{
    public class ModifyDeploymentSettingsController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public ModifyDeploymentSettingsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Obsolete only warns compiled callers. The route still answers and behaves exactly like
        /// the project route below.
        /// </summary>
        [Obsolete("DeploymentSettings requests Project routes. e.g. /api/projects/Project-1/deploymentsettings")]
        [HttpPut("deploymentsettings/{projectId}")]
        public async Task<DeploymentSettingsResource> ModifyDeploymentSettingsInDatabase_Legacy(
            ModifyDeploymentSettingsInDatabaseCommand command,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyDeploymentSettingsInDatabaseCommand, ModifyDeploymentSettingsInDatabaseResponse>(command, cancellationToken);
            return response.Resource;
        }

        [HttpPut("projects/{projectId}/deploymentsettings")]
        public async Task<DeploymentSettingsResource> ModifyDeploymentSettingsInDatabase(ModifyDeploymentSettingsInDatabaseCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyDeploymentSettingsInDatabaseCommand, ModifyDeploymentSettingsInDatabaseResponse>(command, cancellationToken);
            return response.Resource;
        }

        /// <summary>
        /// The Git variant has its own command and response types, so changes to the database
        /// command do not reach it.
        /// </summary>
        [HttpPut("projects/{projectId}/{gitRef}/deploymentsettings")]
        public async Task<DeploymentSettingsResource> ModifyDeploymentSettingsInGit(ModifyDeploymentSettingsInGitCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<ModifyDeploymentSettingsInGitCommand, ModifyDeploymentSettingsInGitResponse>(command, cancellationToken);
            return response.Resource;
        }
    }
}
