/*
 * Feature toggle read by the slug dotnet-script-compile-warning. It does not override
 * DefaultValue, so it keeps the base class default.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.ScriptCSDeprecation;

public class DotNetScriptCompilationWarningFeatureToggle : OctopusFeatureToggle
{
    public DotNetScriptCompilationWarningFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "dotnet-script-compile-warning";
    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
}
