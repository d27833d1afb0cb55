/*
 * Declares dashboard configuration documents in a space as unrestricted, so no permission or scope
 * check is configured for them.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using Octopus.Core.Model.Dashboards;
        using Octopus.Core.Resources;

    public class DashboardConfigurationRestrictionDefinition : SpaceDocumentRestrictionDefinition<DashboardConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DashboardConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.NoRestrictions();
        }
    }
}
