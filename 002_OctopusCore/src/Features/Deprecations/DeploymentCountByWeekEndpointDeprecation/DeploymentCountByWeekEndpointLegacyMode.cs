/*
 * Resolves at runtime whether the deployment-count-by-week endpoint still runs in legacy mode. The
 * answer is the logical OR of the injected instance toggle and the
 * DeploymentCountByWeekEndpointLegacyMode flag in the singleton deprecations configuration
 * document. The document is read through a unit of work, and only when the toggle is off.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.DeploymentCountByWeekEndpointDeprecation;

public class DeploymentCountByWeekEndpointLegacyMode : RuntimeFeatureToggle
{
    /// <summary>
    /// Instance toggle consulted first on every IsEnabled call; the field's name matches its type
    /// name.
    /// </summary>
    private readonly DeploymentCountByWeekEndpointLegacyModeLegacyModeFeatureToggle DeploymentCountByWeekEndpointLegacyModeLegacyModeFeatureToggle;
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public DeploymentCountByWeekEndpointLegacyMode(DeploymentCountByWeekEndpointLegacyModeLegacyModeFeatureToggle deploymentCountByWeekEndpointLegacyModeLegacyModeFeatureToggle,
        IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.DeploymentCountByWeekEndpointLegacyModeLegacyModeFeatureToggle = deploymentCountByWeekEndpointLegacyModeLegacyModeFeatureToggle;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    private async Task<bool> GetConfiguredValue(CancellationToken cancellationToken)
    {
        // Requests a read-only deprecations store from the unit of work, so this path only reads
        // configuration.
        return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Model.Deprecations.DeprecationsConfiguration, string>, bool>(async (configurationDocumentStore, ct) =>
        {
            // Fetches the single configuration document by its fixed id; every call reads the same
            // record.
            var configuration = await configurationDocumentStore.GetAsync(Model.Deprecations.DeprecationsConfiguration.SingletonId, ct);
            return configuration.DeploymentCountByWeekEndpointLegacyMode.Enabled;
        }, cancellationToken, nameof(GetConfiguredValue));
    }

    public override async Task<bool> IsEnabled(CancellationToken cancellationToken)
    {
        // An example of using multiple levels of defaults.
        var value = DeploymentCountByWeekEndpointLegacyModeLegacyModeFeatureToggle.IsEnabled;
        // Example: toggle false and stored flag true gives true; both false gives false; toggle
        // true returns at once without opening a unit of work.
        if (!value) value = await GetConfiguredValue(cancellationToken);
        return value;
    }

    public override string Owner => "Productive Engineering Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
}
