/*
 * Supplies a relational transaction, either synchronously or asynchronously with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database;

public interface IRelationalTransactionProvider
{
    IOctopusRelationalTransaction Get();
    Task<IOctopusRelationalTransaction> GetAsync(CancellationToken cancellationToken);
}
