/*
 * Reports each deployment process owner that has more than one unfrozen deployment process, one
 * message per OwnerId returned by the grouped query.
 */
using System.Data;
using Nevermore;

namespace CalvaDor.Orchestration.SystemIntegrityCheck.Checks
{
    public class OnlyOneUnfrozenDeploymentProcessPerProjectCheck : SqlQueryCheckBase
    {
        public OnlyOneUnfrozenDeploymentProcessPerProjectCheck(IRelationalTransaction relationalTransaction) : base(relationalTransaction)
        {
        }

        public override string Description => "Only one unfrozen deployment process per project";

        protected override string Query => @"SELECT OwnerId FROM DeploymentProcess WHERE IsFrozen = 0 GROUP BY OwnerId HAVING count(*) > 1";

        protected override string Map(IDataReader dr)
        {
            // dr[0] is the OwnerId, the only selected column.
            return string.Format("Project {0} has multiple unfrozen Deployment Processes", dr[0]);
        }
    }
}
