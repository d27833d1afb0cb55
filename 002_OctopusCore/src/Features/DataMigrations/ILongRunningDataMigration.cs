using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.DataMigrations;

namespace Octopus.Core.Features.DataMigrations
{
    /// <summary>
    /// This interface is for registering a long-running data migration.
    /// </summary>
    /// <remarks>
    /// Long-running data migrations are those that may take a significant amount of time.
    /// For example, migrating process templates, expanding onto all environments, or re-hashing web hooks.
    /// Data migrations may be interrupted (for example if a machine is shut down) and the system will pick up where it left-off.
    /// Be sure to write the data migration defensively, in the event where it is suddenly interrupted and picked up again later on a different machine.
    /// </remarks>
    public interface ILongRunningDataMigration<TState> where TState : DataMigrationState
    {
        /// <summary>
        /// Executes the data migration.
        /// </summary>
        /// <remarks>
        /// The migration is executed repeatedly until it is complete, an error occurs, or the task queue's timeout occurs.
        /// To avoid a timeout, it is usually best to process only a single batch or chunk of data in each execution.
        /// </remarks>
        Task<DataMigrationResult> Execute(TState state, CancellationToken cancellationToken);
    }
}
