/*
 * Declares a feature toggle tied to event permission queries through its generic interface. It
 * reads its state from the injected toggle source, and its slug identifies it there. Its removal
 * deadline marks it as temporary.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class OptimizedEventPermissionQueryFeatureToggle : OctopusFeatureToggle, IOptimizedPermissionQueryFeatureToggle<Model.Events.Event>
{
    public OptimizedEventPermissionQueryFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override string Slug => "optimized-event-permission-query";
}
