/*
 * Applies the builder's SystemAdministratorsOnlyCanModify rule to cluster node system documents
 * keyed by string, rather than the SystemAdministratorsOnly rule used for installation history.
 */
using Octopus.Core.Model.Clustering;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class CalvaDorNodeRestrictionDefinition : SystemDocumentRestrictionDefinition<CalvaDorNode, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<CalvaDorNode, string> restrictionBuilder)
        {
            return restrictionBuilder
                .SystemAdministratorsOnlyCanModify();
        }
    }
}
