/*
 * Decides at runtime whether ScriptCS legacy mode applies by ORing the ScriptCS instance toggle
 * with the ScriptCSLegacyMode flag stored in the singleton deprecations configuration. The stored
 * document is read through a unit of work with a read-only store.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations;

public class ScriptCSMigrationLegacyMode : RuntimeFeatureToggle
{
    readonly ScriptCSLegacyModeFeatureToggle scriptCsLegacyModeFeatureToggle;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ScriptCSMigrationLegacyMode(ScriptCSLegacyModeFeatureToggle scriptCsLegacyModeFeatureToggle, IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.scriptCsLegacyModeFeatureToggle = scriptCsLegacyModeFeatureToggle;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    async Task<bool> GetConfiguredValue(CancellationToken cancellationToken)
    {
        // The read-only store type limits this unit of work to fetching the configuration.
        return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Model.Deprecations.DeprecationsConfiguration, string>, bool>(async (configStore, ct) =>
        {
            return (await configStore.GetAsync(Model.Deprecations.DeprecationsConfiguration.SingletonId, ct)).ScriptCSLegacyMode.Enabled;
        }, cancellationToken, nameof(GetConfiguredValue));
    }

    public override async Task<bool> IsEnabled(CancellationToken cancellationToken)
    {
        // ScriptCSLegacyModeFeatureToggle defaults to true, so unless an instance turns it off the
        // configuration document is never read and the result is true.
        var value = scriptCsLegacyModeFeatureToggle.IsEnabled;
        // Only a false toggle reaches the store; the stored flag then becomes the whole answer.
        if (!value) value = await GetConfiguredValue(cancellationToken);
        return value;
    }

    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2024);
}
