/*
 * Flags each OwnerId that has more than one unfrozen DeploymentProcess row by grouping the
 * unfrozen rows. The base class turns every OwnerId returned into one error line.
 */
using System.Data;
using Octopus.Core.Persistence.Database;
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks;

public class OnlyOneUnfrozenDeploymentProcessPerProjectCheck : SqlQueryCheckBase
{
    public override string Description => "Only one unfrozen deployment process per project";

    protected override string Query => "SELECT OwnerId FROM DeploymentProcess WHERE IsFrozen = 0 GROUP BY OwnerId HAVING count(*) > 1";

    protected override string Map(IDataReader dr) => $"Project {dr[0]} has multiple unfrozen Deployment Processes";
}
