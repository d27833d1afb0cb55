using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Persistence.Database;

/// <summary>
/// The provider owns the contexts it hands out and disposes them when it is disposed itself.
/// </summary>
public interface IOctopusDbContextProvider : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// <inheritdoc cref="GetAsync"/> This method exists to provide an easier code path when migrating to the async methods for simple usages.
    /// </summary>
    /// <returns></returns>
    [Obsolete("This API is deprecated. Please use the async overload instead.")]
    OctopusDbContext Get();

    /// <summary>
    /// Gets an <see cref="OctopusDbContext"/> from which you can change data in the database. This must not be disposed manually.
    /// </summary>
    /// <returns></returns>
    ValueTask<OctopusDbContext> GetAsync(CancellationToken cancellationToken);
}
