/*
 * Instance-level feature toggle for project Helm template values that stays off unless it is
 * turned on in configuration, and carries a planned removal date.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes;

public class ProjectHelmTemplateValuesFeatureToggle : InstanceFeatureToggle
{
    public ProjectHelmTemplateValuesFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
        
    }

    public override string Owner => "Fire and Motion Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override bool DefaultValue => false;
}
