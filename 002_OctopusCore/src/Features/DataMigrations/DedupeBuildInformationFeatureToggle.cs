/*
 * Declares a toggle on EnvironmentVariableOnlyFeatureToggle that defaults to on and carries an
 * owner label and a removal instant.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.DataMigrations;

public class DedupeBuildInformationFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override bool DefaultValue => true;
    public override string Owner => "Modelling at Scale Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);
}
