using System.Linq;
using Octopus.Core.Persistence.Database;
using Octopus.Data.Model;

namespace Octopus.Core.RelationalStorage;

/// <summary>
/// A transaction with no permission filtering, over one database context: loads and queries see
/// every row, and writes are staged until Commit.
/// </summary>
public interface IRawRelationalTransaction : IRawWriteQueryExecutor, IDisposable, IAsyncDisposable
{
    OctopusDbContext DbContext { get; }

    void Commit();
    Task CommitAsync(CancellationToken cancellationToken);
}
