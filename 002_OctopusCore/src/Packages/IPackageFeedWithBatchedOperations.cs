/*
 * A package feed that resolves the latest version of one package for several version rules in a
 * single call, returning a dictionary keyed by each search option.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Packages;

public interface IPackageFeedWithBatchedOperations : IPackageFeed
{
    Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion>> GetLatestVersionPerVersionRule(string packageId,
                                                                                                           IEnumerable<PackageVersionSearchOptions> searchOptions,
                                                                                                           CancellationToken cancellationToken);
}
