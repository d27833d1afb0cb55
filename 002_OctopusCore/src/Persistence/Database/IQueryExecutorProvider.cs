/*
 * Supplies an IOctopusQueryExecutor, either synchronously or asynchronously with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database;

public interface IQueryExecutorProvider
{
    IOctopusQueryExecutor Get();
    Task<IOctopusQueryExecutor> GetAsync(CancellationToken cancellationToken);
}
