/*
 * Declares the feature toggle for giving PowerShell a unique cache path. The toggle is identified
 * by its slug and defaults to off, and it records an owner and a planned removal point.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class UseUniquePowerShellCachePathFeatureToggle : OctopusFeatureToggle
{
    public UseUniquePowerShellCachePathFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug => "use-unique-powershell-cache-path";
    public override bool DefaultValue => false;
}
