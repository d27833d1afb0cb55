using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Git;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Git.Repositories;

/// <summary>
/// Instances are reused per settings, so repeat calls can return a shared repository.
/// </summary>
public interface IGitRepositoryFactory
{
    /// <summary>
    /// Retrieves the <see cref="IGitRepository" /> instance associated to a given
    /// set of <see cref="IGitRepositoryAccessSettings" /> or creates a new one if none currently exist.
    /// </summary>
    /// <param name="settings">Settings to be used to access the Git repository</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>Created or retrieved repository connected to <paramref name="settings" /></returns>
    Task<IGitRepository> GetOrCreate(IGitRepositoryAccessSettings settings, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the <see cref="IGitRepository" /> instance associated to a given
    /// set of <see cref="IGitRepositoryAccessSettings" /> or creates a new one if none currently exist.<br/>
    /// This overload uses the persisted settings associated the entity with the given
    /// Id of type <see cref="IIdTinyType"/>.
    /// </summary>
    /// <param name="entityId">The ID associated with a persisted set of Git repository settings.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>Created or retrieved repository connected to the settings of <paramref name="entityId" /></returns>
    /// <remarks>This overload is defined for backwards-compatibility with existing code.
    /// You should define a alternative implementation of this interface that does not
    /// take in an entity ID directly and, instead, takes in an existing <see cref="GitPersistenceSettings" />
    /// instance; this will guarantee the the <see cref="IGitRepositoryFactory" /> could be provided with Server
    /// or Tentacle-specific implementation of <see cref="IGitRepositoryAccessSettings" /> as the
    /// <see cref="GitPersistenceSettings" /> class is not specific to either server or Tentacle core.</remarks>
    Task<IGitRepository> GetOrCreate(IIdTinyType entityId, CancellationToken cancellationToken);
}
