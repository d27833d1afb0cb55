/*
 * Reserves all four operations on system-level InsightsDeployment records, keyed by DeploymentId,
 * to the system itself. Viewing, editing, creating and deleting each go through the matching
 * OnlySystemCan convention, so no user permission opens any of them.
 */
using Octopus.Core.Model.Insights;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.InsightsRestrictions
{
    public class InsightsDeploymentRestrictionDefinition : SystemDocumentRestrictionDefinition<InsightsDeployment, DeploymentId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<InsightsDeployment, DeploymentId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(convention => convention
                .OnlySystemCanView()
                .OnlySystemCanEdit()
                .OnlySystemCanCreate()
                .OnlySystemCanDelete());
        }
    }
}
