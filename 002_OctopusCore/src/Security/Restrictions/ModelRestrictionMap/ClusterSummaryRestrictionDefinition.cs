/*
 * Lets any principal view the system-wide cluster summary, while reserving edit, create and delete
 * for the system itself, so users can read it but not change it.
 */
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ClusterSummaryRestrictionDefinition : SystemDocumentRestrictionDefinition<ClusterSummary, string>
{
    protected override IConfigurationComplete ConfigureRestriction(
        ISystemRestrictionBuilder<ClusterSummary, string> restrictionBuilder)
    {
        return restrictionBuilder.AddConventionalRestriction(conventions =>
            conventions
                .ViewIsUnrestricted()
                .OnlySystemCanEdit()
                .OnlySystemCanCreate()
                .OnlySystemCanDelete());
    }
}
