/*
 * Reports releases whose ProjectId differs from the ProjectId of the channel they reference.
 */
using System.Data;
using Nevermore;

namespace CalvaDor.Orchestration.SystemIntegrityCheck.Checks
{
    public class ReleaseChannelBelongsToProject : SqlQueryCheckBase
    {
        public ReleaseChannelBelongsToProject(IRelationalTransaction relationalTransaction) 
            : base(relationalTransaction)
        {
        }

        public override string Description => "Release channel belongs to the appropriate project";

        /// <summary>
        /// The inner join only yields releases whose ChannelId matches an existing channel, so a
        /// release whose channel row is missing is not reported by this check.
        /// </summary>
        protected override string Query => 
            @"SELECT Release.Id FROM [dbo].[Release]
                                            INNER JOIN [dbo].[Channel]
                                            ON Release.ChannelId = Channel.Id
                                            WHERE Release.ProjectId <> Channel.ProjectId";

        protected override string Map(IDataReader dr)
        {
            return $"Release {dr[0]} is in a channel that belongs to another project.";
        }
    }
}
