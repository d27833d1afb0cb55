/*
 * Feature toggle keyed by the blueprints slug and on by default; the process template creation
 * handler rejects its command while it is off.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.ProcessTemplates;
public class BlueprintsFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Owner => "Modelling at Scale Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override string Slug => "blueprints";
    public override bool DefaultValue => true;
}
