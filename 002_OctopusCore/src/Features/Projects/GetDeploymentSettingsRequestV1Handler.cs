using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentSettings;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects;
using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;

/// <summary>
/// Returns deployment settings for a project given either its id or its name, picking the Git or
/// database settings by the project's persistence settings.
/// </summary>
public class GetDeploymentSettingsRequestV1Handler : IHandleRequest<GetDeploymentSettingsRequestV1, GetDeploymentSettingsResponseV1>
{
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
    readonly ICreateDeploymentSettingsResourceFromDeploymentSettings resourceCreator;

    public GetDeploymentSettingsRequestV1Handler(
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
        ICreateDeploymentSettingsResourceFromDeploymentSettings resourceCreator)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
        this.resourceCreator = resourceCreator;
    }

    public async Task<GetDeploymentSettingsResponseV1> Handle(GetDeploymentSettingsRequestV1 request, CancellationToken cancellationToken)
    {
        //We don't know if the ID we have been given is a project ID or a slug, so we need to discover the project first.
        var idOrNameValue = request.ProjectId.Value;
        // Matching on Id or Name in one query means a value equal to one project's id and another
        // project's name returns two rows.
        var projects = await projectDocumentStore.Query()
            .Where(p => p.Id == idOrNameValue || p.Name == idOrNameValue)
            .ToListAsync(cancellationToken);
        // SingleOrDefault throws when more than one project matches, so an ambiguous id or name
        // fails instead of picking one.
        var project = projects.SingleOrDefault();
        if (project == null)
        {
            // A missing project surfaces as ArgumentException here, not EntityNotFoundException as
            // in the other handlers.
            throw new ArgumentException($"Could not locate project {request.ProjectId}");
        }

        //This static endpoint will return _either_ the database backed settings for a CaC project, or the stand-alone content for a database project.
        // This is so we don't break older software using the old API
        if (project.PersistenceSettings is GitPersistenceSettings persistenceSettings)
        {
            //It's possible there is no gitRef on the HTTP request; we should default to the persistence settings branch in that case
            var deploymentSettingsId = new DeploymentSettingsGitId(project.Id.ToProjectId(), request.GitObject?.ToGitRef() ?? persistenceSettings.DefaultBranch);
            return await HandleInternal(deploymentSettingsId, cancellationToken);
        }
        else
        {
            // Database projects keep one settings document derived from the project id, so any Git
            // ref on the request is ignored.
            var deploymentSettingsId = DeploymentSettingsDatabaseId.DeriveFromProjectId(project.Id.ToProjectId());
            return await HandleInternal(deploymentSettingsId, cancellationToken);
        }
    }

    async Task<GetDeploymentSettingsResponseV1> HandleInternal(DeploymentSettingsIdentifier deploymentSettingsId, CancellationToken cancellationToken)
    {
        var deploymentSettings = await deploymentSettingsDocumentStore.GetAsync(deploymentSettingsId, cancellationToken);
        return new GetDeploymentSettingsResponseV1(await resourceCreator.Create(deploymentSettings, cancellationToken));
    }
}
