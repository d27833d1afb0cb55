/*
 * Asynchronously builds, from a read-only list of feature toggles, a dictionary from string keys
 * to string arrays.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.FeatureToggles;

#nullable enable
namespace Octopus.Core.Features.FeatureToggles.Rules.WhenAFeatureManifestIsStale
{
    public interface IOctoToggleTenantTagGroupsCreator
    {
        /// <summary>
        /// Values are typed string[]?, so an entry may hold null rather than an array, and
        /// consumers must check each one.
        /// </summary>
        public Task<Dictionary<string, string[]?>> CreateTenantTagGroups(
            IReadOnlyList<FeatureToggle> featureToggles,
            CancellationToken cancellationToken);
    }
}
