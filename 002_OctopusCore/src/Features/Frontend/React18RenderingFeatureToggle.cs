/*
 * Declares the React 18 rendering feature toggle, handing the toggle source to the base class and
 * supplying its owner, removal deadline, slug and default.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Frontend;

public class React18RenderingFeatureToggle : OctopusFeatureToggle
{
    public React18RenderingFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Frontend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override string Slug => "react-18-rendering";

    /// <summary>
    /// Explicitly sets the base default value to false for this toggle.
    /// </summary>
    public override bool DefaultValue => false;
}
