/*
 * Declares a feature toggle identified by its slug, with an owning team and a removal deadline
 * taken from FeatureToggleSignificantDates.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Runbooks
{
    public class NewRunbookRunsListPageFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
    {
        public override string Owner => "Developer Experience Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);

        public override string Slug => "new-runbook-runs-list-page";
    }
}
