/*
 * Fills in the channel for each project's release creation strategy when the strategy names a
 * package step but has no usable channel. Execute first loads every channel into an index keyed by
 * channel Id, then streams Id and JSON from the Project table. For each qualifying project it
 * assigns the project's default channel, or its first channel when none is marked default, and
 * writes the JSON back with UpdateJson. The index has to be complete before the project loop,
 * because both the validity check and the default lookup read it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0082MigrateMissingARCChannel : DbCommandUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            //index a Tuple<projectId,isDefault> by channelId
            var channelIndex = BuildChannelIndex(commandFactory);

            using (var command = commandFactory())
            {
                command.CommandText = "SELECT Id, JSON FROM [dbo].[Project]";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);
                        log.LogInformation("Processing " + id);

                        var data = reader.GetString(1);
                        var project = (JObject)JsonConvert.DeserializeObject(data, jsonSettings);
                        //extract the release creation package step id and channel id from the ReleaseCreationStrategy
                        JToken property;
                        if (project.TryGetValue("ReleaseCreationStrategy", out property))
                        {
                            var releaseCreationStrategy = property as JObject;
                            if (releaseCreationStrategy != null)
                            {
                                // Projects with no ReleaseCreationStrategy, a strategy that is not
                                // an object, or an empty package step Id are left untouched.
                                if (releaseCreationStrategy.TryGetValue("ReleaseCreationPackageStepId", out property) &&
                                    (!string.IsNullOrEmpty(property.Value<string>())))
                                {
                                    //if (this release creation package step id exists and the channel id doesn't exist or is invalid)
                                    if (!releaseCreationStrategy.TryGetValue("ChannelId", out property) ||
                                        string.IsNullOrEmpty(property.Value<string>()) ||
                                        !channelIndex.ContainsKey(property.Value<string>()))
                                    {
                                        // set the release channel to the project's default channel
                                        releaseCreationStrategy["ChannelId"] = new JValue(GetDefaultChannelId(channelIndex, id));

                                        // A project row is rewritten only in this branch. A
                                        // strategy whose channel Id appears anywhere in the index
                                        // keeps its value, even when that channel belongs to
                                        // another project.
                                        data = JsonConvert.SerializeObject(project, jsonSettings);

                                        commandFactory.UpdateJson("Project", id, data);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each channel Id to a pair of project Id and default flag, covering every Channel
        /// row. The Id and ProjectId come from their columns, and only the default flag is read
        /// from the JSON.
        /// </summary>
        private Dictionary<string, Tuple<string, bool>> BuildChannelIndex(Func<IDbCommand> commandFactory)
        {
            //index a Tuple<projectId,isDefault> by channelId
            using (var command = commandFactory())
            {
                command.CommandText = "SELECT Id, ProjectId, JSON FROM [dbo].[Channel]";

                var channelIndex = new Dictionary<string, Tuple<string, bool>>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var o = (JObject)JsonConvert.DeserializeObject(reader.GetString(2), jsonSettings);

                        var isDefault = false;
                        JToken property;
                        if (o.TryGetValue("IsDefault", out property))
                        {
                            // IsDefault counts only when it is a JSON boolean, so a string "true"
                            // or a null is read as not default.
                            isDefault = property.Type == JTokenType.Boolean ? property.Value<bool>() : false;
                        }

                        // Dictionary.Add throws if a channel Id appears twice.
                        channelIndex.Add(reader.GetString(0), new Tuple<string, bool>(reader.GetString(1), isDefault));
                    }
                }

                return channelIndex;
            }
        }

        private string GetDefaultChannelId(Dictionary<string, Tuple<string, bool>> channelIndex, string projectId)
        {
            // Selects the project's channels by comparing project Ids case-insensitively, so
            // "Projects-1" matches "projects-1".
            var channels = new List<KeyValuePair<string, Tuple<string, bool>>>(channelIndex.Where(kvp => kvp.Value.Item1.Equals(projectId, StringComparison.OrdinalIgnoreCase)));

            // When no channel is marked default, FirstOrDefault on key-value pairs returns a pair
            // with a null Key, and the empty check below catches that.
            var defaultChannel = channels.FirstOrDefault(kvp => kvp.Value.Item2);
            if (!string.IsNullOrEmpty(defaultChannel.Key))
                return defaultChannel.Key;

            // Falls back to the first of the project's channels in the index's enumeration order,
            // or to null when the project has no channels.
            return channels.FirstOrDefault().Key;
        }
    }
}
