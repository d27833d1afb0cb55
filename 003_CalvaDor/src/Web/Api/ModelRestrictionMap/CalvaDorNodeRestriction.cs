/*
 * Guards CalvaDorNode documents with OnlySystemAdministratorsCanModifyDataRestriction as their
 * only rule, registered when the map is constructed.
 */
using Octopus.Core.Model.Clustering;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class CalvaDorNodeRestriction : DocumentRestrictions<CalvaDorNode>
    {
        public CalvaDorNodeRestriction()
        {
            Add<OnlySystemAdministratorsCanModifyDataRestriction<CalvaDorNode>>();
        }
    }
}
