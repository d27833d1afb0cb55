/*
 * Repairs releases whose channel belongs to a different project than the release itself. Execute
 * loads every channel's project id and channel id once, then reads the releases that the join
 * query flags as mismatched. For each one, AssignAppropriateChannel looks up the channels of the
 * release's project. When that project has exactly one channel, the release is moved to it;
 * otherwise a warning is logged and the row is left unchanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0069EnsureReleaseHasAppropriateChannel : DbCommandUpgradeScript
    {
        const string SelectChannelSql = @"SELECT Id, ProjectId FROM [dbo].[Channel];";

        /// <summary>
        /// The inner join skips releases whose ChannelId matches no channel row, so only releases
        /// pointing at an existing channel of another project are picked up.
        /// </summary>
        const string SelectReleaseSql = @"SELECT Release.Id, Release.ProjectId FROM [dbo].[Release]
                                        INNER JOIN [dbo].[Channel]
                                        ON Release.ChannelId = Channel.Id
                                        WHERE Release.ProjectId<> Channel.ProjectId;";

        const string UpdateReleaseSql = @"UPDATE [dbo].[Release] SET ChannelId=@ChannelId WHERE Id=@Id;";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            var channels = new ReadOnlyCollection<ProjectChannel>(LoadChannels(commandFactory).ToList());
            foreach (var record in commandFactory.Execute(SelectReleaseSql))
            {
                AssignAppropriateChannel(commandFactory, record, channels, log);
            }
        }

        protected static void AssignAppropriateChannel(Func<IDbCommand> commandFactory, IReadOnlyList<object?> record, IReadOnlyCollection<ProjectChannel> projectChannels, IUpgradeLog log)
        {
            var releaseId = (string)record[0]!;
            var projectId = (string)record[1]!;

            try
            {
                // Single throws InvalidOperationException both when the project has no channel and
                // when it has several; for example, a project with channels A and B is not
                // reassigned.
                var channel = projectChannels.Single(p => string.Equals(p.ProjectId, projectId, StringComparison.Ordinal));
                UpdateReleaseChannel(commandFactory, releaseId, channel.ChannelId);

                log.LogInformation($"Detected a release with id {releaseId} that has been created in a channel not belonging to the appropriate project.  Re-assigned the release to the only channel for that project.");
            }
            catch (InvalidOperationException exception)
            {
                // The try block also covers the update call, so an InvalidOperationException
                // raised while running it is logged here as a warning instead of stopping the
                // script.
                log.LogWarning($"Detected a release with id {releaseId} that has been created in a channel not belonging to the appropriate project.  Could not automatically fix because {exception.Message}.");
            }
        }

        static void UpdateReleaseChannel(Func<IDbCommand> commandFactory, string releaseId, string channelId)
        {
            using var command = commandFactory();
            command.CommandText = UpdateReleaseSql;
            command.AddParameter("Id", releaseId);
            command.AddParameter("ChannelId", channelId);
            command.ExecuteNonQuery();
        }

        static IEnumerable<ProjectChannel> LoadChannels(Func<IDbCommand> commandFactory)
        {
            return commandFactory.Execute(SelectChannelSql)
                .Select(row => new ProjectChannel(row[1]!.ToString()!, row[0]!.ToString()!));
        }

        protected class ProjectChannel
        {
            public ProjectChannel(string projectId, string channelId)
            {
                ProjectId = projectId;
                ChannelId = channelId;
            }

            public string ProjectId { get; }
            public string ChannelId { get; }
        }
    }
}
