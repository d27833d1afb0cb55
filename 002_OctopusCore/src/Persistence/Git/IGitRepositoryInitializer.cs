/*
 * Initializes a Git repository asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Persistence.Git;

public interface IGitRepositoryInitializer
{
    Task Initialize(CancellationToken cancellationToken);
}
