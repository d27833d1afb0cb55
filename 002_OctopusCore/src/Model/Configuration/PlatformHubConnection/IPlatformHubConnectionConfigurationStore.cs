/*
 * Extends the generic configuration document store for the platform hub connection with Git
 * persistence settings. Those settings can be read synchronously or asynchronously, but changing
 * them is asynchronous only.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Model.Configuration.PlatformHubConnection;

public interface IPlatformHubConnectionConfigurationStore : IConfigurationDocumentStore<PlatformHubConnectionConfiguration>
{
    Task<GitPersistenceSettings> GetPersistenceSettingsAsync(CancellationToken cancellationToken);
    GitPersistenceSettings GetPersistenceSettings();
    Task ChangePersistenceSettings(GitPersistenceSettings persistenceSettings, CancellationToken cancellationToken);
}
