using System.Data;
using Octopus.Core.Persistence.Database;
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks;

public class OrphanedChannelCheck : SqlQueryCheckBase
{
    public override string Description => "Orphaned channels";

    /// <summary>
    /// Uses NOT IN against a subquery. If Project.Id contained a NULL, this would return no rows.
    /// </summary>
    protected override string Query =>
        "SELECT Id, Name, ProjectId, LifecycleId FROM Channel WHERE ProjectId not in (SELECT Id FROM Project)";

    protected override string Map(IDataReader dr) =>
        $"The project {dr[2]} for channel {dr[1]} ({dr[0]}) does not exist. Lifecycle={dr[3] as string ?? "<none>."}";
}
