/*
 * Reports releases whose ProjectId differs from the ProjectId of the channel they point to, one
 * message per release id. The inner join leaves out releases whose channel row does not exist, so
 * this query never reports them.
 */
using System.Data;
using Octopus.Core.Persistence.Database;
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks;

public class ReleaseChannelBelongsToProject : SqlQueryCheckBase
{
    public override string Description => "Release channel belongs to the appropriate project";

    protected override string Query =>
        @"SELECT Release.Id FROM [dbo].[Release]
                                            INNER JOIN [dbo].[Channel]
                                            ON Release.ChannelId = Channel.Id
                                            WHERE Release.ProjectId <> Channel.ProjectId";

    protected override string Map(IDataReader dr) => $"Release {dr[0]} is in a channel that belongs to another project.";
}
