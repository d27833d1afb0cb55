/*
 * Declares the project templates feature toggle, keyed by the slug "project-templates", on by
 * default, with a removal deadline from the shared dates helper.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.ProjectTemplates;

public class ProjectTemplatesFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Slug => "project-templates";
    public override bool DefaultValue => true;
    public override string Owner => "Modelling at Scale Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
}
