/*
 * Works out at runtime whether the V1 get-all-runbooks-by-project endpoint keeps its legacy
 * behaviour. IsEnabled reads the instance toggle, whose default is false, and when it is off falls
 * back to the GetAllRunbooksByProjectV1EndpointLegacyMode flag in the singleton deprecations
 * configuration loaded through a unit of work.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.GetAllRunBooksByProjectV1EndpointDeprecation;

public class GetAllRunbooksByProjectV1EndpointLegacyMode : RuntimeFeatureToggle
{
    private readonly GetAllRunbooksByProjectV1EndpointLegacyModeFeatureToggle legacyModeFeatureToggle;
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public GetAllRunbooksByProjectV1EndpointLegacyMode(
        GetAllRunbooksByProjectV1EndpointLegacyModeFeatureToggle legacyModeFeatureToggle,
        IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.legacyModeFeatureToggle = legacyModeFeatureToggle;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    private async Task<bool> GetConfiguredValue(CancellationToken cancellationToken)
    {
        // Opens a unit of work with a read-only store; the lambda's token ct is the one used for
        // the document fetch.
        return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Model.Deprecations.DeprecationsConfiguration, string>, bool>(async (configStore, ct) =>
        {
            var configuration = await configStore.GetAsync(Model.Deprecations.DeprecationsConfiguration.SingletonId, ct);
            return configuration.GetAllRunbooksByProjectV1EndpointLegacyMode.Enabled;
        }, cancellationToken, nameof(GetConfiguredValue));
    }

    public override async Task<bool> IsEnabled(CancellationToken cancellationToken)
    {
        // An example of using multiple levels of defaults.
        var value = legacyModeFeatureToggle.IsEnabled;
        // Because the instance toggle defaults to false, by default every check reads the stored
        // configuration unless an instance turns the toggle on.
        if (!value) value = await GetConfiguredValue(cancellationToken);
        return value;
    }

    public override string Owner => "Productive Engineering Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
}
