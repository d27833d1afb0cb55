using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Persistence;

/// <summary>
/// Allocates numeric IDs per table or collection name.
/// </summary>
public interface IOctopusKeyAllocator
{
    /// <summary>
    /// Clears the allocator state, so any IDs reserved but not yet handed out are dropped.
    /// </summary>
    void Reset();

    long NextId(string tableName);

    /// <summary>
    /// Gets the next ID for the specified table.
    /// Note: for new code, it is recommended to use <see cref="IIdAllocator"/> which works directly
    /// with the strongly typed IDs extracted from model types, rather than decomposing those ids
    /// into seemingly arbitrary string prefixes and ids.
    /// </summary>
    /// <param name="collectionName"></param>
    /// <returns></returns>
    ValueTask<long> NextIdAsync(string collectionName, CancellationToken cancellationToken);
}
