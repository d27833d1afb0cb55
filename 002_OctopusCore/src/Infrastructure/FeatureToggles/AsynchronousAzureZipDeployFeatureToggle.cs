using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles;

/// <summary>
/// A temporary feature toggle. This will be removed once we have transitioned everyone to have async Azure Zip Deploy enabled by default.
/// </summary>
public class AsynchronousAzureZipDeployFeatureToggle : InstanceFeatureToggle
{
    public AsynchronousAzureZipDeployFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Modern Deployments Team";
    /// <summary>
    /// The toggle is meant to be deleted by the end of Q1 2025, once async Zip Deploy is on for
    /// everyone.
    /// </summary>
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
    public override bool DefaultValue => true;
}
