/*
 * Streams the indexes due for rebuild asynchronously. Online rebuilds can be filtered by clustered
 * and nonclustered; offline rebuilds have no filter.
 */
using System.Collections.Generic;
using System.Threading;

namespace Octopus.Core.Features.MaintenanceOperations;

public interface IIndexesToRebuildRepository 
{
    IAsyncEnumerable<IndexToRebuild> GetIndexesToRebuildOnline(bool includeClustered, bool includeNonClustered, CancellationToken cancellationToken);
    IAsyncEnumerable<IndexToRebuild> GetIndexesToRebuildOffline(CancellationToken cancellationToken);
}
