/*
 * Finds the Git access settings for an entity by switching on the runtime type of its ID. Project
 * IDs load the project and accept only Git persistence settings. Platform hub connection IDs load
 * the connection with all permissions and return its settings as stored. Any other ID type throws
 * ArgumentOutOfRangeException.
 */
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using ProjectId = CalvaDor.MessageContracts.Features.Projects.ProjectId;

namespace Octopus.Core.Git.Repositories;

public class GitRepositoryFactorySettingsProvider
{
    private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    private readonly IReadOnlyDocumentStore<PlatformHubConnectionConfiguration, string> platformHubConnectionDocumentStore;

    public GitRepositoryFactorySettingsProvider(IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<PlatformHubConnectionConfiguration, string> platformHubConnectionDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.platformHubConnectionDocumentStore = platformHubConnectionDocumentStore;
    }

    public async Task<IGitRepositoryAccessSettings> GetSettings(IIdTinyType entityId, CancellationToken cancellationToken)
    {
        switch (entityId)
        {
            case ProjectId projectId:
            {
                // A project whose persistence settings are not Git-based reaches the
                // InvalidOperationException below instead of returning anything.
                var settings = (await projectDocumentStore.GetAsync(projectId.Value, cancellationToken)).PersistenceSettings;

                if (settings is GitPersistenceSettings gitPersistenceSettings)
                {
                    return gitPersistenceSettings;
                }

                throw new InvalidOperationException("Can not get GitPersistenceSettings for a non-Git project");
            }
            case PlatformHubConnectionId platformHubConnectionId:
            {
                // The store is read as a user with all permissions, and the reason string states
                // that viewing the stored entities does not need view access to the connection.
                // Unlike the project branch, no type check is applied to the returned settings.
                var settings = (await platformHubConnectionDocumentStore.AsUserWithAllPermissions("View access to the actual Git connection is not required to view the entities stored in this connection.").GetAsync(platformHubConnectionId.Value, cancellationToken)).PersistenceSettings;
                return settings;
            }
            default:
                throw new ArgumentOutOfRangeException($"Entity ID {entityId} does not have a valid Git settings provider");
        }
    }
}
