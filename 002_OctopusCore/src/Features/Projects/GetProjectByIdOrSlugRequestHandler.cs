/*
 * Fetches a project by either its ID or its slug and returns it as a project resource. For
 * projects whose persistence settings are not Git, it also loads the deployment settings stored
 * under an ID derived from the project. It attaches those settings to the resource. Git-backed
 * projects are returned without that extra lookup.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;
using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;

public class GetProjectByIdOrSlugRequestHandler : IHandleRequest<GetProjectByIdOrSlugRequest, GetProjectByIdOrSlugResponse>
{
    readonly ICreateDeploymentSettingsResourceFromDeploymentSettings deploymentSettingsResourceCreator;
    readonly ICreateProjectResourceFromProject projectResourceCreator;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsStore;
    readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

    public GetProjectByIdOrSlugRequestHandler(
        ICreateDeploymentSettingsResourceFromDeploymentSettings deploymentSettingsResourceCreator,
        ICreateProjectResourceFromProject projectResourceCreator,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsStore,
        IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
    {
        this.deploymentSettingsResourceCreator = deploymentSettingsResourceCreator;
        this.projectResourceCreator = projectResourceCreator;
        this.projectStore = projectStore;
        this.deploymentSettingsStore = deploymentSettingsStore;
        this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
    }

    public async Task<GetProjectByIdOrSlugResponse> Handle(GetProjectByIdOrSlugRequest request, CancellationToken cancellationToken)
    {
        // The request value goes to ByIdOrSlug as-is, so the same field carries either form. The
        // project resource is built before any deployment settings are considered.
        var project = await projectStore.ByIdOrSlug(request.ProjectId.Value, cancellationToken);
        var projectResource = await projectResourceCreator.Create(project, cancellationToken);

        // Only projects without Git persistence settings enter this branch. Git-backed projects
        // skip the settings lookup, and their resource goes out with no polyfilled settings.
        if (project.PersistenceSettings is not GitPersistenceSettings)
        {
            // The settings ID is derived from project.Id, the stored project's own ID, not from
            // the request value. A request made by slug therefore still derives the settings ID
            // from the real project ID.
            var deploymentSettingsId = DeploymentSettingsDatabaseId.DeriveFromProjectId(project.Id.ToProjectId());
            var deploymentSettings = await deploymentSettingsStore.GetAsync(deploymentSettingsId, cancellationToken);
            var deploymentSettingsResource = await deploymentSettingsResourceCreator.Create(deploymentSettings, cancellationToken);
            // The settings resource is attached to the project resource before that resource is
            // wrapped as the response's only payload.
            projectResource.PolyfillDeploymentSettings(deploymentSettingsResource);
        }

        return new GetProjectByIdOrSlugResponse(projectResource);
    }
}
