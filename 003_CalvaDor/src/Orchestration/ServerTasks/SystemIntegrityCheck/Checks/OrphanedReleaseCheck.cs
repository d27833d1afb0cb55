using System.Data;
using Octopus.Core.Persistence.Database;
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks;

public class OrphanedReleaseCheck : SqlQueryCheckBase
{
    public override string Description => "Orphaned releases";

    protected override string Query =>
        "SELECT Id, Version, ProjectId, ChannelId FROM Release WHERE ProjectId not in (SELECT Id FROM Project)";

    protected override string Map(IDataReader dr) =>
        $"The project {dr[2]} for release {dr[1]} ({dr[0]}) does not exist. Channel={dr[3] as string ?? "<none>."}";
}
