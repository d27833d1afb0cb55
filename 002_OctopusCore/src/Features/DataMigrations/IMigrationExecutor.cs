/*
 * Runs one asynchronous step for a base DataMigrationState and reports the outcome as a
 * DataMigrationResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.DataMigrations;

namespace Octopus.Core.Features.DataMigrations
{
    public interface IMigrationExecutor
    {
        public Task<DataMigrationResult> Execute(DataMigrationState state, CancellationToken cancellationToken);
    }
}
