/*
 * Merges two kinds of feature toggle into one name-sorted array of name and state pairs. Instance
 * toggles are read through their synchronous IsEnabled property. Octopus toggles are keyed by
 * their Slug and awaited one after another through IsEnabled(cancellationToken). The extension
 * method then narrows the merged list to the names of enabled toggles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public record ConfiguredFeatureToggle(string Name, bool IsEnabled);

    public class ConfiguredFeatureToggleProvider : IConfiguredFeatureToggleProvider
    {
        private readonly IEnumerable<InstanceFeatureToggle> instanceFeatureToggles;
        private readonly IEnumerable<OctopusFeatureToggle> octopusFeatureToggles;

        public ConfiguredFeatureToggleProvider(IEnumerable<InstanceFeatureToggle> instanceFeatureToggles,
            IEnumerable<OctopusFeatureToggle> octopusFeatureToggles)
        {
            this.instanceFeatureToggles = instanceFeatureToggles;
            this.octopusFeatureToggles = octopusFeatureToggles;
        }
        
        public async Task<ConfiguredFeatureToggle[]> Get(CancellationToken cancellationToken)
        {
            // Despite the variable name, this holds every instance toggle whether it is on or off;
            // filtering by state happens only in GetEnabledFeatureToggleNames.
            IEnumerable<ConfiguredFeatureToggle> enabledInstanceFeatureToggles = InstanceFeatureToggles();
            var enabledOctopusFeatureToggles = await OctopusFeatureToggles(cancellationToken).ToListAsync(cancellationToken);
            // Union compares records by value, so a name that appears in both sources with the
            // same state yields one entry, but with different states it yields two. OrderBy uses
            // the default string comparer.
            return enabledInstanceFeatureToggles.Union(enabledOctopusFeatureToggles).OrderBy(x => x.Name).ToArray();
        }

        private IEnumerable<ConfiguredFeatureToggle> InstanceFeatureToggles()
        {
            return instanceFeatureToggles.Select(toggle => new ConfiguredFeatureToggle(toggle.Name, toggle.IsEnabled));
        }

        private async IAsyncEnumerable<ConfiguredFeatureToggle> OctopusFeatureToggles([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var toggle in octopusFeatureToggles)
            {
                // Each toggle is awaited before the next starts, so the lookups run strictly in
                // sequence and each one receives the caller's cancellation token.
                yield return new ConfiguredFeatureToggle(toggle.Slug, await toggle.IsEnabled(cancellationToken));
            }
        }
    }

    public static class ConfiguredFeatureToggleProviderExtensionMethods
    {
        public static async Task<string[]> GetEnabledFeatureToggleNames(
            this IConfiguredFeatureToggleProvider configuredFeatureToggleProvider,
            CancellationToken cancellationToken)
        {
            // Calls Get once, then keeps only the toggles with IsEnabled true and returns their
            // names in Get's sorted order.
            return (await configuredFeatureToggleProvider.Get(cancellationToken)).Where(x => x.IsEnabled).Select(x => x.Name).ToArray();
        }
    }
}
