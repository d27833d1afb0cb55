/*
 * Applies the same SystemAdministratorsOnlyCanModify rule as the node definition to node status
 * system documents keyed by string, with no other rules added.
 */
using Octopus.Core.Model.Clustering;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class CalvaDorNodeStatusRestrictionDefinition : SystemDocumentRestrictionDefinition<CalvaDorNodeStatus, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<CalvaDorNodeStatus, string> restrictionBuilder)
        {
            return restrictionBuilder
                .SystemAdministratorsOnlyCanModify();
        }
    }
}
