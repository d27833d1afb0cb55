/*
 * Returns PersistenceSettings asynchronously; only a cancellation token is taken, so the
 * implementer holds the project context.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IProjectPersistenceSettingsProvider
    {
        Task<PersistenceSettings> GetPersistenceSettings(CancellationToken cancellationToken);
    }
}
