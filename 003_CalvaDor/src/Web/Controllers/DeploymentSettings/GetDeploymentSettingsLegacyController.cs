/*
 * Keeps the obsolete deployment-settings-by-id route working in four steps. It turns the old id
 * into a project id, loads that project, derives the settings document key from the project's
 * stored id, and maps the loaded settings into a resource. The three injected collaborators are
 * used in that fixed order, and each step feeds the next.
 */
using Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;

namespace CalvaDor.Web.Controllers.DeploymentSettings
{
    public class GetDeploymentSettingsLegacyController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly ICreateDeploymentSettingsResourceFromDeploymentSettings resourceCreator;
        private readonly IDocumentStore<Octopus.Core.Model.Projects.Project, string> projects;
        private readonly IDocumentStore<Octopus.Core.Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;

        public GetDeploymentSettingsLegacyController(ICreateDeploymentSettingsResourceFromDeploymentSettings resourceCreator,
            IDocumentStore<Octopus.Core.Model.Projects.Project, string> projects,
            IDocumentStore<Octopus.Core.Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore)
        {
            this.resourceCreator = resourceCreator;
            this.projects = projects;
            this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
        }

        /// <summary>
        /// Gets deployment settings by ID.
        /// </summary>
        [SwaggerOperation(Summary = "Gets deployment settings by ID.", OperationId = "getDeploymentSettingsById")]
        [Obsolete("DeploymentSettings requests Project routes. e.g. /api/projects/Project-1/deploymentsettings")]
        [HttpGet("deploymentsettings/{id}")]
        public async Task<DeploymentSettingsResource> GetById([SwaggerParameter("ID of the DeploymentSettings to load")] string id, CancellationToken cancellationToken)
        {
            // Replace removes every occurrence of the prefix, case-sensitively. For example,
            // deploymentsettings-Projects-1 becomes Projects-1, and an id without the prefix
            // passes through unchanged.
            var projectId = id.Replace("deploymentsettings-", "");
            // The project has to be loaded before the settings lookup because the key below is
            // built from its Id.
            var project = await projects.GetAsync(projectId, cancellationToken);
            // The key is derived from the loaded project's own Id rather than from the trimmed
            // string, so it follows the id as stored.
            var deploymentSettings = await deploymentSettingsDocumentStore.GetAsync(DeploymentSettingsDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken);
            // The resource creator, not this controller, decides the shape of the returned body.
            return await resourceCreator.Create(deploymentSettings, cancellationToken);
        }
    }
}
