/*
 * Maps node status records, with auditing turned off. The node id column takes its length from
 * CalvaDorNodeMap, so the two lengths stay in step.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Clustering
{
    [DocumentTypeAuditFilter(Enabled = false)]
    public class CalvaDorNodeStatusMap : DocumentMap<CalvaDorNodeStatus>
    {
        public CalvaDorNodeStatusMap()
        {
            IdColumn.MaxLength = 50;

            Column(m => m.CalvaDorNodeId).WithMaxLength(CalvaDorNodeMap.IdColumnLength);
            Column(m => m.LastSeen);
            Column(m => m.Rank);
            Column(m => m.IsOnline);
        }
    }
}
