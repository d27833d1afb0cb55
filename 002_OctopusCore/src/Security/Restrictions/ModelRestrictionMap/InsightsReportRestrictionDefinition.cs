/*
 * Registers the access rules for InsightsReport documents in a space. Viewing, editing, creating
 * and deleting each need their own InsightsReport permission. Scoping is NotScoped, so no project,
 * environment or tenant is taken into account.
 */
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model.Insights;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class InsightsReportRestrictionDefinition: SpaceDocumentRestrictionDefinition<InsightsReport, InsightsReportId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<InsightsReport, InsightsReportId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(conventions =>
                                            conventions.View(Permission.InsightsReportView)
                                                       .Edit(Permission.InsightsReportEdit)
                                                       .Create(Permission.InsightsReportCreate)
                                                       .Delete(Permission.InsightsReportDelete),
                                            scoping => scoping.NotScoped());
        }
    }
}
