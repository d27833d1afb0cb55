/*
 * Declares a feature toggle whose state comes from the injected toggle source; the overrides
 * supply the owner, the removal deadline and the slug the base class requires.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.ProjectTemplates;

public class AllowTemplatedProjectProcessEditorViewFeatureToggle : OctopusFeatureToggle
{
    public AllowTemplatedProjectProcessEditorViewFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Modelling at Scale Team";

    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override string Slug => "allow-templated-project-process-editor-view";
}
