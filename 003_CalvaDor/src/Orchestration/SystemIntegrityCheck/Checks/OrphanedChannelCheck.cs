/*
 * Reports channels whose ProjectId matches no Project row, one message per channel.
 */
using System.Data;
using Nevermore;

namespace CalvaDor.Orchestration.SystemIntegrityCheck.Checks
{
    public class OrphanedChannelCheck : SqlQueryCheckBase
    {
        public OrphanedChannelCheck(IRelationalTransaction relationalTransaction) : base(relationalTransaction)
        {
        }

        public override string Description => "Orphaned channels";

        protected override string Query => @"SELECT Id, Name, ProjectId, LifecycleId FROM Channel WHERE ProjectId not in (SELECT id FROM Project)";

        protected override string Map(IDataReader dr)
        {
            return $"The project {dr[2]} for channel {dr[1]} ({dr[0]}) does not exist. Lifecycle={dr[3] as string ?? "<none>."}";
        }
    }
}
