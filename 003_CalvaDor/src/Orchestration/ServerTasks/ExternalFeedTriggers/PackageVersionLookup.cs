/*
 * Holds fetched versions keyed first by package reference and then by search options, and answers
 * queries for one pair. An absent reference, an absent option set and a version that was not found
 * all yield null, so callers cannot tell these cases apart.
 */
using System.Collections.Generic;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers
{
    public class PackageVersionLookup
    {
        readonly IReadOnlyDictionary<EvaluatedPackageReference, IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion?>> lookup;

        public PackageVersionLookup(IReadOnlyDictionary<EvaluatedPackageReference, IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion?>> lookup)
        {
            this.lookup = lookup;
        }

        public PackageVersion? TryGetPackageVersion(EvaluatedPackageReference packageReference, PackageVersionSearchOptions searchOptions)
        {
            if (!lookup.TryGetValue(packageReference, out var innerDictionary))
                return null;

            if (innerDictionary.TryGetValue(searchOptions, out var version))
                return version;

            return null;
        }
    }
}
