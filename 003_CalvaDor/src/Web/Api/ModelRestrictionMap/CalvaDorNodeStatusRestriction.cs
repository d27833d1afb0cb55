/*
 * Applies the same single rule as the node map, OnlySystemAdministratorsCanModifyDataRestriction,
 * to CalvaDorNodeStatus documents, with no scope or permission set.
 */
using Octopus.Core.Model.Clustering;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class CalvaDorNodeStatusRestriction : DocumentRestrictions<CalvaDorNodeStatus>
    {
        public CalvaDorNodeStatusRestriction()
        {
            Add<OnlySystemAdministratorsCanModifyDataRestriction<CalvaDorNodeStatus>>();
        }
    }
}
