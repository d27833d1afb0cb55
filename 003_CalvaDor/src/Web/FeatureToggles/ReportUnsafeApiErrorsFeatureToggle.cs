/*
 * Defines a feature toggle that is identified by its slug and read through the injected toggle
 * source, with a removal deadline taken from FeatureToggleSignificantDates.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Web.FeatureToggles;

public class ReportUnsafeApiErrorsFeatureToggle : OctopusFeatureToggle
{
    public ReportUnsafeApiErrorsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "report-unsafe-api-errors";

    public override string Owner => "Backend Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
