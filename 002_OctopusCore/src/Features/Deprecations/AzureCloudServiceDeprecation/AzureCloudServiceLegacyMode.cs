/*
 * Decides at runtime whether Azure Cloud Service legacy mode is on by combining two sources: the
 * injected instance toggle and, only when that is off, the deprecations configuration fetched
 * asynchronously. The instance toggle can therefore only switch the mode on; when it is off, the
 * stored configuration decides.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.AzureCloudServiceDeprecation;

public class AzureCloudServiceLegacyMode : RuntimeFeatureToggle
{
    private readonly AzureCloudServiceLegacyModeFeatureToggle legacyModeToggle;
    private readonly IDeprecationsConfigurationSource deprecationsConfigurationSource;

    public AzureCloudServiceLegacyMode(AzureCloudServiceLegacyModeFeatureToggle legacyModeToggle, IDeprecationsConfigurationSource deprecationsConfigurationSource)
    {
        this.legacyModeToggle = legacyModeToggle;
        this.deprecationsConfigurationSource = deprecationsConfigurationSource;
    }

    public override async Task<bool> IsEnabled(CancellationToken cancellationToken)
    {
        // An example of using multiple levels of defaults.
        var value = legacyModeToggle.IsEnabled;
        // When the instance toggle is true the configuration is never fetched, so each check costs
        // no extra call.
        if (!value) value = await GetConfiguredValue(cancellationToken);
        return value;
    }

    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);

    async Task<bool> GetConfiguredValue(CancellationToken cancellationToken)
    {
        // Unlike the other legacy-mode classes here, this one reads through
        // IDeprecationsConfigurationSource rather than a unit of work.
        var deprecations = await deprecationsConfigurationSource.GetDeprecationsConfiguration(cancellationToken);
        return deprecations.AzureCloudServiceLegacyMode.Enabled;
    }
}
