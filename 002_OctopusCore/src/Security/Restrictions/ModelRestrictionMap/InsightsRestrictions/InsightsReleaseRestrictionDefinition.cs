/*
 * Reserves all four operations on system-level InsightsRelease records, keyed by ReleaseId, to the
 * system itself. Viewing, editing, creating and deleting each go through the matching
 * OnlySystemCan convention, so no user permission opens any of them.
 */
using Octopus.Core.Model.Insights;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.InsightsRestrictions
{
    public class InsightsReleaseRestrictionDefinition : SystemDocumentRestrictionDefinition<InsightsRelease, ReleaseId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<InsightsRelease, ReleaseId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(convention => convention
                .OnlySystemCanView()
                .OnlySystemCanEdit()
                .OnlySystemCanCreate()
                .OnlySystemCanDelete());
        }
    }
}
