/*
 * Reads and writes the Git persistence settings of the platform hub connection document through
 * the generic configuration document store. It offers a synchronous read, an asynchronous read and
 * an asynchronous write, all addressed by the document's singleton id.
 */
using Octopus.Core.Model.Projects;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Model.Configuration.PlatformHubConnection;

public class PlatformHubConnectionConfigurationStore : ConfigurationDocumentStore<PlatformHubConnectionConfiguration>, IPlatformHubConnectionConfigurationStore
{
    public PlatformHubConnectionConfigurationStore(IConfigurationStore configurationStore) : base(configurationStore)
    {
    }

    /// <summary>
    /// The store addresses its document by this id, so it must stay equal to
    /// PlatformHubConnectionConfiguration.SingletonId.
    /// </summary>
    public override string Id => PlatformHubConnectionConfiguration.SingletonId;

    public GitPersistenceSettings? GetPersistenceSettings() => GetProperty(x => x.PersistenceSettings);

    public async Task<GitPersistenceSettings?> GetPersistenceSettingsAsync(CancellationToken cancellationToken) => await GetPropertyAsync(x => x.PersistenceSettings, cancellationToken);

    /// <summary>
    /// Null is accepted here and written as is, clearing the settings.
    /// </summary>
    public async Task ChangePersistenceSettings(GitPersistenceSettings? persistenceSettings, CancellationToken cancellationToken) => await SetPropertyAsync(x => x.PersistenceSettings = persistenceSettings, cancellationToken);
}
