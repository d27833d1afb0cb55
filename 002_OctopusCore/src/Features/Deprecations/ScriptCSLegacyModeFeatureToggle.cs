using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations;

/// <summary>
/// Enabling this feature toggle will allow ScriptCS to be used during DryRun calculations.
/// </summary>
public class ScriptCSLegacyModeFeatureToggle : InstanceFeatureToggle
{
    /// <summary>
    /// Enabling this allows ScriptCS during DryRun calculations.
    /// </summary>
    public ScriptCSLegacyModeFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2024);

    /// <summary>
    /// Defaults to on, so ScriptCS keeps working unless an instance opts out.
    /// </summary>
    public override bool DefaultValue => true;
}
