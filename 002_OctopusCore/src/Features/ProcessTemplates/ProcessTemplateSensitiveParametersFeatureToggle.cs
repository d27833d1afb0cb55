/*
 * A feature toggle, enabled by default, that decides whether sensitive template parameters store
 * their secrets in a separate document linked by an identifier.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.ProcessTemplates;

public class ProcessTemplateSensitiveParametersFeatureToggle : OctopusFeatureToggle
{
    public ProcessTemplateSensitiveParametersFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Modelling at Scale Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override string Slug => "process-template-sensitive-parameters";
    public override bool DefaultValue => true;
}
