using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations;

/// <summary>
/// An example feature that will use the ExampleEndpointLegacyModeFeatureToggle to control
/// whether the endpoint specified will work or if it will return an empty endpoint
/// due to its deprecation.
/// </summary>
public class ExampleEndpointLegacyMode : RuntimeFeatureToggle
{
    /// <summary>
    /// The instance switch checked first, before the stored setting is read.
    /// </summary>
    private readonly ExampleEndpointLegacyModeFeatureToggle exampleEndpointLegacyModeFeatureToggle;
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ExampleEndpointLegacyMode(ExampleEndpointLegacyModeFeatureToggle exampleEndpointLegacyModeFeatureToggle, IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.exampleEndpointLegacyModeFeatureToggle = exampleEndpointLegacyModeFeatureToggle;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    /// <summary>
    /// Reads the ExampleEndpointLegacyMode flag from the singleton deprecations configuration
    /// document inside a unit of work.
    /// </summary>
    async Task<bool> GetConfiguredValue(CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute<IDocumentStore<Model.Deprecations.DeprecationsConfiguration, string>, bool>(async (deprecationsDocumentStore, ct) =>
        {
            return (await deprecationsDocumentStore.GetAsync(Model.Deprecations.DeprecationsConfiguration.SingletonId, ct)).ExampleEndpointLegacyMode.Enabled;
        }, cancellationToken, nameof(GetConfiguredValue));
    }

    /// <summary>
    /// Legacy mode is on when either source says so. The instance toggle wins when true, and only
    /// when it is false is the stored setting read, saving a store lookup.
    /// </summary>
    public override async Task<bool> IsEnabled(CancellationToken cancellationToken)
    {
        // An example of using multiple levels of defaults.
        var value = exampleEndpointLegacyModeFeatureToggle.IsEnabled;
        // With the toggle true, the configuration is never read. With it false, the stored value
        // decides.
        if (!value) value = await GetConfiguredValue(cancellationToken);
        return value;
    }
    public override string Owner => "Productive Engineering Team";
    public override Instant ToBeRemovedBy => Instant.MaxValue;
}
