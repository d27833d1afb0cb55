/*
 * An upgrade script that repairs projects with automatic release creation whose strategy names a
 * channel that is missing or belongs to another project. Execute loads every channel's project and
 * channel id pair once. It then reads each project with AutoCreateRelease = 1 and passes its row
 * to AssignAppropriateChannel. For each project, that method either leaves it alone, rewrites the
 * strategy's ChannelId in the project JSON to the project's single channel, or sets
 * AutoCreateRelease to 0. The channel list is read before any project changes and is shared by all
 * projects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using DbUp.Engine;
using DbUp.Engine.Output;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0070EnsureReleaseCreationStrategyHasAppropriateChannel : DbCommandUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        const string SelectChannelSql = "SELECT Id, ProjectId FROM [dbo].[Channel]";
        const string SelectProjectSql = "SELECT Id, JSON FROM [dbo].[Project] WHERE AutoCreateRelease = 1";
        const string DisableArcSql = "UPDATE [dbo].[Project] SET AutoCreateRelease=0 WHERE Id=@Id";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // ToList enumerates the channel rows once, so every lookup below searches the same
            // in-memory list.
            var projectChannels = new ReadOnlyCollection<ProjectChannel>(LoadChannels(commandFactory).ToList());

            var projectsWithAutomaticReleaseCreation = commandFactory.Execute(SelectProjectSql);

            foreach (var record in projectsWithAutomaticReleaseCreation)
            {
                AssignAppropriateChannel(commandFactory, record, projectChannels, log);
            }
        }

        protected void AssignAppropriateChannel(Func<IDbCommand> commandFactory, IReadOnlyList<object> record, IReadOnlyCollection<ProjectChannel> projectChannels, IUpgradeLog log)
        {
            // Column positions follow SelectProjectSql: index 0 is Id and index 1 is the JSON
            // document.
            var projectId = (string) record[0];

            log.LogInformation("Processing " + projectId);

            dynamic projectJson = JsonConvert.DeserializeObject((string) record[1], jsonSettings);

            var channelId = projectJson.ReleaseCreationStrategy.ChannelId.ToString();
            // A strategy with no channel id is left untouched.
            if (string.IsNullOrEmpty(channelId))
                return;

            // The comparison is ordinal. No match means the id is not among the rows loaded from
            // the Channel table.
            ProjectChannel projectChannel = projectChannels.SingleOrDefault(p => string.Equals(p.ChannelId, channelId, StringComparison.Ordinal));
            if (projectChannel == null)
            {
                DisableAutomaticReleaseCreation(commandFactory, projectId);
                log.LogInformation(string.Format("Detected a project with id {0} that has automatic release creation enabled for a channel {1} that could not be found. Could not automatically correct the channel so automatic release creation has been disabled for the project.", projectId, channelId));
                return;
            }

            var currentProjectId = projectChannel.ProjectId;
            // The channel already belongs to this project, so the configuration is valid and
            // nothing is written.
            if (string.Equals(projectId, currentProjectId))
                return;

            try
            {
                // Single throws InvalidOperationException when the project has zero channels or
                // more than one, and the catch below then disables the feature. For example, a
                // project owning only channel A gets ChannelId A, while one owning A and B is
                // disabled.
                var channelIdNotChannelOfProjectChannel = projectChannels.Single(p => string.Equals(p.ProjectId, projectId, StringComparison.Ordinal));

                projectJson.ReleaseCreationStrategy.ChannelId = channelIdNotChannelOfProjectChannel.ChannelId;

                // The same serializer settings are used for reading and writing, so the rewritten
                // JSON keeps the format that was read.
                var sanitisedJson = (string) JsonConvert.SerializeObject(projectJson, jsonSettings);

                commandFactory.UpdateJson("Project", projectId, sanitisedJson);

                log.LogInformation("Detected a project with id " + projectId + " that has automatic release creation enabled for a channel that belongs to another project. Re-configured automatic release creation to create releases for the only channel belonging to that project.");
            }
            catch (InvalidOperationException)
            {
                DisableAutomaticReleaseCreation(commandFactory, projectId);
                log.LogInformation("Detected a project with id " + projectId + " that has automatic release creation enabled for a channel that belongs to another project. Could not automatically correct the channel so automatic release creation has been disabled for the project.");
            }
        }

        static void DisableAutomaticReleaseCreation(Func<IDbCommand> commandFactory, string projectId)
        {
            // Each disable runs on its own command from the factory, with the project id passed as
            // a parameter.
            using (var command = commandFactory())
            {
                command.CommandText = DisableArcSql;
                command.AddParameter("Id", projectId);
                command.ExecuteNonQuery();
            }
        }

        static IEnumerable<ProjectChannel> LoadChannels(Func<IDbCommand> commandFactory)
        {
            var records = commandFactory.Execute(SelectChannelSql);
            // SelectChannelSql returns Id then ProjectId, so row[1] goes to the constructor's
            // projectId argument and row[0] to channelId.
            return records.Select(row => new ProjectChannel(row[1].ToString(), row[0].ToString()));
        }

        /// <summary>
        /// An immutable pairing of a channel id with the id of the project that owns it.
        /// </summary>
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
