/*
 * Repairs channel references stored in project and variable set JSON so that each points at a
 * channel owned by that same project. Execute first caches every channel by id, then reads
 * projects one by one. For each project it fixes the release-creation channel id and then the
 * channel scopes of the variable sets the project owns. A reference to another project's channel
 * is swapped for the owning project's channel of the same name, compared ignoring case. Each
 * update uses a fresh command from the factory while the project reader is still open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0041FixOrDeleteChannelReferencesForVariablesAndReleaseCreationOptions : DbCommandUpgradeScript
    {
        const string SelectProjectsSql = "SELECT Id, JSON FROM [dbo].[Project]";
        const string SelectChannelsSql = "SELECT Id, Name, ProjectId FROM [dbo].[Channel]";
        const string SelectVariableSetsSql = "SELECT Id, JSON FROM [dbo].[VariableSet] WHERE OwnerId=@OwnerId";
        const string UpdateProjectSql = "UPDATE [dbo].[Project] SET JSON=@JSON WHERE Id=@Id;";
        const string UpdateVariableSetSql = "UPDATE [dbo].[VariableSet] SET JSON=@JSON WHERE Id=@Id;";

        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        /// <summary>
        /// Holds anonymous objects with Id, Name and ProjectId, typed dynamic so later code can
        /// read those members. Add throws if an id repeats.
        /// </summary>
        readonly Dictionary<string, dynamic> channelsById = new();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // Must run first because both repair paths look channels up only in this cache. With
            // an empty cache, release strategies would be left unchanged and every scoped channel
            // id would be dropped.
            LoadChannels(commandFactory);

            LoadAndRepairProjects(commandFactory, log);
        }

        void LoadChannels(Func<IDbCommand> commandFactory)
        {
            using (var command = commandFactory())
            {
                command.CommandText = SelectChannelsSql;

                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);

                        channelsById.Add(id, new { Id = id, Name = reader.GetString(1), ProjectId = reader.GetString(2) });
                    }
            }
        }

        void LoadAndRepairProjects(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using (var command = commandFactory())
            {
                command.CommandText = SelectProjectsSql;

                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);
                        log.LogInformation("Fixing project " + id);
                        var jsonString = reader.GetString(1);
                        dynamic project = JsonConvert.DeserializeObject(jsonString, jsonSettings);

                        // The project row is rewritten only when its strategy pointed at another
                        // project's channel. Otherwise the stored JSON stays exactly as read.
                        if (FixAutoCreateReleaseChannelLink(id, project))
                        {
                            jsonString = JsonConvert.SerializeObject(project, jsonSettings);
                            Update(commandFactory, UpdateProjectSql, id, jsonString);
                        }

                        // Runs for every project, whether or not the strategy changed.
                        FixVariableSetChannelScope(id, commandFactory);
                    }
            }

            // Runs once, after every project's variable sets have been rewritten, with the same
            // factory and log.
            new Script0030PopulateVariableSetRelatedDocumentIds().Execute(commandFactory, log);
        }

        bool FixAutoCreateReleaseChannelLink(string projectId, dynamic project)
        {
            // The null-conditional also covers a project that has no ReleaseCreationStrategy at
            // all.
            if (project.ReleaseCreationStrategy?.ChannelId == null)
            {
                return false;
            }

            dynamic channel = GetChannelOrDefault((string)project.ReleaseCreationStrategy.ChannelId);
            if (channel == null)
            {
                // An id that is not in the cache is left untouched here, whereas the variable
                // scope code drops it.
                return false;
            }

            if (channel.ProjectId == projectId)
            {
                return false;
            }

            // Example: Projects-1 points at "Default", which belongs to Projects-2. If Projects-1
            // has a channel named "default", that channel's id is used. If not, ChannelId becomes
            // null, and true is still returned so the cleared value is saved.
            dynamic newChannel = GetChannelFromProjectByNameOrDefault(projectId, (string)channel.Name);
            project.ReleaseCreationStrategy.ChannelId = newChannel?.Id;

            return true;
        }

        void FixVariableSetChannelScope(string projectId, Func<IDbCommand> commandFactory)
        {
            using (var command = commandFactory())
            {
                command.CommandText = SelectVariableSetsSql;

                AddParameter(command, "OwnerId", projectId);

                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);
                        var jsonString = reader.GetString(1);
                        dynamic variableSet = JsonConvert.DeserializeObject(jsonString, jsonSettings);

                        foreach (dynamic variable in variableSet.Variables)
                        {
                            if (variable.Scope == null)
                            {
                                continue;
                            }

                            var channelIds = variable.Scope.Channel;
                            if (channelIds == null)
                            {
                                continue;
                            }

                            // A set collapses duplicates, so two foreign ids that map to the same
                            // project channel end up as one entry.
                            var channelIdsInProject = new HashSet<string>();
                            foreach (var channelId in channelIds)
                            {
                                dynamic channel = GetChannelOrDefault((string)channelId);
                                if (channel == null)
                                {
                                    // Ids missing from the cache are left out of the rebuilt
                                    // scope, so they are removed.
                                    continue;
                                }

                                if (channel.ProjectId == projectId)
                                {
                                    channelIdsInProject.Add(channel.Id);
                                    continue;
                                }

                                dynamic projectChannel = GetChannelFromProjectByNameOrDefault(projectId, (string)channel.Name);
                                if (projectChannel != null)
                                {
                                    channelIdsInProject.Add(projectChannel.Id);
                                }
                            }

                            // The scope is replaced even when nothing changed. A list with no
                            // matches becomes an empty array and is not removed.
                            variable.Scope.Channel = JArray.FromObject(channelIdsInProject);
                        }

                        // Every variable set of the project is written back, changed or not.
                        jsonString = JsonConvert.SerializeObject(variableSet, jsonSettings);
                        Update(commandFactory, UpdateVariableSetSql, id, jsonString);
                    }
            }
        }

        object GetChannelOrDefault(string channelId)
        {
            if (!(channelsById.TryGetValue(channelId, out var channel)))
            {
                return null;
            }

            return channel;
        }

        object GetChannelFromProjectByNameOrDefault(string projectId, string channelName)
        {
            // Scans all cached channels on each call. If several names match ignoring case, the
            // first one in dictionary enumeration order wins.
            return channelsById.Values.Where(c => c.ProjectId == projectId)
                .FirstOrDefault(c => string.Equals(c.Name, channelName, StringComparison.OrdinalIgnoreCase));
        }

        static void Update(Func<IDbCommand> commandFactory, string commandText, string id, string jsonString)
        {
            using (var updateCommand = commandFactory())
            {
                updateCommand.CommandText = commandText;

                AddParameter(updateCommand, "JSON", jsonString);
                AddParameter(updateCommand, "Id", id);

                updateCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The name is passed without the @ prefix, and the value is always bound as a string.
        /// </summary>
        static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            var jsonParameter = updateCommand.CreateParameter();
            jsonParameter.ParameterName = name;
            jsonParameter.Value = value;
            updateCommand.Parameters.Add(jsonParameter);
        }
    }
}
