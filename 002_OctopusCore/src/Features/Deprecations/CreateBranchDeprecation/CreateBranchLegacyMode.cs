/*
 * Decides at runtime whether create-branch legacy mode is enabled. IsEnabled first checks the
 * injected instance toggle, and only when that is false does it open a unit of work to read the
 * singleton deprecations configuration document. Either source can turn the mode on, and neither
 * can force it off while the other is on.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.CreateBranchDeprecation;

public class CreateBranchLegacyMode : RuntimeFeatureToggle
{
    private readonly CreateBranchLegacyModeFeatureToggle createBranchLegacyModeFeatureToggle;
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public CreateBranchLegacyMode(CreateBranchLegacyModeFeatureToggle createBranchLegacyModeFeatureToggle, IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.createBranchLegacyModeFeatureToggle = createBranchLegacyModeFeatureToggle;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    async Task<bool> GetConfiguredValue(CancellationToken cancellationToken)
    {
        // The read runs inside a unit of work that supplies a read-only document store, so this
        // check never writes configuration.
        return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Model.Deprecations.DeprecationsConfiguration, string>, bool>(async (configurationDocumentStore, ct) =>
        {
            // The configuration lives in one document under a fixed singleton id, so every check
            // reads the same record.
            var configuration = await configurationDocumentStore.GetAsync(Model.Deprecations.DeprecationsConfiguration.SingletonId, ct);
            return configuration.CreateBranchLegacyMode.Enabled;
        }, cancellationToken, nameof(GetConfiguredValue));
    }

    public override async Task<bool> IsEnabled(CancellationToken cancellationToken)
    {
        var value = createBranchLegacyModeFeatureToggle.IsEnabled;
        // Example: toggle true gives true with no read; toggle false returns whatever
        // CreateBranchLegacyMode.Enabled holds in the stored document.
        if (!value) value = await GetConfiguredValue(cancellationToken);
        return value;
    }

    public override string Owner => "Productive Engineering Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
}
