/*
 * Returns a project's deployment process as a resource, reading it from the Git repository or the
 * database depending on how the project is persisted. Handle loads the project to inspect its
 * persistence settings and builds the matching identifier. HandleInternal then fetches the process
 * from the shared store and maps it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes.Api;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects;

public class GetProjectDeploymentProcessRequestV1Handler : IHandleRequest<GetProjectDeploymentProcessRequestV1, GetProjectDeploymentProcessResponseV1>
{
    readonly IReadOnlyDocumentStore<Project, string> projects;
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcesses;
    readonly ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator;

    public GetProjectDeploymentProcessRequestV1Handler(
        IReadOnlyDocumentStore<Project, string> projects,
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcesses,
        ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator)
    {
        this.projects = projects;
        this.deploymentProcesses = deploymentProcesses;
        this.resourceCreator = resourceCreator;
    }

    public async Task<GetProjectDeploymentProcessResponseV1> Handle(GetProjectDeploymentProcessRequestV1 request, CancellationToken cancellationToken)
    {
        var project = await projects.GetAsync(request.ProjectId.Value, cancellationToken);

        if (project.PersistenceSettings is GitPersistenceSettings persistenceSettings)
        {
            // A null GitObject falls back to the default branch from the persistence settings. A
            // supplied one is converted to a ref and used as given, even if it differs from the
            // default branch.
            var gitRef = request.GitObject?.ToGitRef() ?? persistenceSettings.DefaultBranch;
            // Both identifier kinds are built from request.ProjectId rather than project.Id, the
            // same value GetAsync used above to load the project.
            var deploymentProcessId = new DeploymentProcessGitId(request.ProjectId, gitRef);
            return await HandleInternal(deploymentProcessId, cancellationToken);
        }
        else
        {
            return await HandleInternal(DeploymentProcessDatabaseId.DeriveFromProjectId(request.ProjectId), cancellationToken);
        }
    }

    /// <summary>
    /// Git and database identifiers go through one store typed on DeploymentProcessIdentifier, so
    /// this method does not branch on how the process is stored.
    /// </summary>
    async Task<GetProjectDeploymentProcessResponseV1> HandleInternal(DeploymentProcessIdentifier deploymentProcessId, CancellationToken cancellationToken)
    {
        var deploymentProcess = await deploymentProcesses.GetAsync(deploymentProcessId, cancellationToken);
        return new GetProjectDeploymentProcessResponseV1(resourceCreator.Create(deploymentProcess));
    }
}
