/*
 * Rewrites every channel's rules so each rule's action list holds action IDs instead of action
 * names, looked up from non-frozen deployment processes. Execute first builds, per owner, a map
 * from action name to action ID, then reads each channel row, converts its rules in memory with
 * DoFixup and writes the JSON back through a parameterised update. Channels whose ProjectId
 * matches no OwnerId in that map are left unchanged. JSON is handled only as dynamic
 * JObject/JArray values, in line with the warning below.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    // IMPORTANT: Do not use model classes (or interfaces/structures that use models) in upgrade scripts, even indirectly via .ToJson/.FromJson
    // Otherwise when the can is next kicked, the script will fail to run because the model won't match the database and things will crash
    // Instead use dynamics / JArray / JObject
    // DO NOT USE Newtonsoft JSON CONVERSION EXTENSIONS as they lead you back the model stuff
    public class Script0038ConvertStepActionChannelRuleLink : DbCommandUpgradeScript
    {
        /// <summary>
        /// Only rows with IsFrozen = 0 feed the name-to-ID lookup, so actions that exist only in
        /// frozen processes cannot be resolved.
        /// </summary>
        public const string DeploymentProcessSelectQuery = @"SELECT OwnerId, JSON FROM [dbo].[DeploymentProcess] WHERE IsFrozen = 0";

        public const string ChannelSelectQuery = @"SELECT Id, ProjectId, JSON FROM [dbo].[Channel]";
        public const string ChannelUpdateQuery = @"UPDATE [dbo].[Channel] SET JSON=@JSON WHERE Id=@Id;";
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(System.Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // Built once before the channel loop, so every channel is resolved against the same
            // snapshot of deployment processes.
            var allProjectsMap = GetProjectActionNameToIdMap(commandFactory);

            foreach (var record in commandFactory.Execute(ChannelSelectQuery))
            {
                FixupChannel(record, commandFactory, allProjectsMap, log);
            }
        }

        Dictionary<string, Dictionary<string, string>> GetProjectActionNameToIdMap(System.Func<IDbCommand> commandFactory)
        {
            // Keys are OwnerId values compared ignoring case; ToDictionary throws if two selected
            // rows share an OwnerId under that comparison.
            return commandFactory.Execute(DeploymentProcessSelectQuery)
                                 .Select(r => new {ProjectId = (string) r[0], Json = (string) r[1]})
                                 .ToDictionary(
                                     r => r.ProjectId, r => GetActionNameMap(r.Json), System.StringComparer.OrdinalIgnoreCase);
        }

        protected Dictionary<string, string> GetActionNameMap(string jsonString)
        {
            // Action names are matched ignoring case; if two actions share a name, the one visited
            // last overwrites the earlier entry.
            var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            dynamic json = JsonConvert.DeserializeObject(jsonString, jsonSettings);
            foreach (dynamic s in json.Steps)
            {
                foreach (dynamic a in s.Actions)
                {
                    map[(string) a.Name] = (string) a.Id;
                }
            }

            return map;
        }

        void FixupChannel(IReadOnlyList<object> record, System.Func<IDbCommand> commandFactory, Dictionary<string, Dictionary<string, string>> allProjectsMap, IUpgradeLog log)
        {
            string channelId = (string) record[0];
            string projectId = (string) record[1];
            string channelJson = (string) record[2];

            // No deployment-process entry for this project means nothing to resolve against, so
            // the row is neither logged nor updated.
            if (!allProjectsMap.TryGetValue(projectId, out var map))
                return;

            log.LogInformation($"Fixing {channelId}");

            dynamic channel = DoFixup(channelJson, map);

            UpdateDatabase(commandFactory, channelId, channel);
        }

        protected dynamic DoFixup(string channelJson, Dictionary<string, string> map)
        {
            dynamic channel = JsonConvert.DeserializeObject(channelJson, jsonSettings);

            JArray rules = channel.Rules;
            // Iterates over a copy of the rules so that removing a rule from the live JArray does
            // not disturb the loop.
            foreach (dynamic r in rules.ToArray())
            {
                var ids = new List<string>();
                foreach (dynamic a in r.Actions)
                {
                    string actionName = (string) a;
                    // Names missing from the map are dropped silently; for example, Actions
                    // ["Deploy", "Old"] with only Deploy mapped to "A1" becomes ["A1"].
                    if (map.TryGetValue(actionName, out var stepId))
                    {
                        ids.Add(stepId);
                    }
                }

                // A rule is removed only when none of its names resolve, so an empty action list
                // is never written back.
                if (ids.Count == 0)
                {
                    // remove the rule as we have dangling actions that we cannot resolve to IDs
                    rules.Remove(r);
                }
                else
                {
                    // Replaces the whole list rather than editing it, so the rule keeps only the
                    // resolved IDs in their original order.
                    r.Actions = new JArray(ids);
                }
            }

            return channel;
        }

        void UpdateDatabase(System.Func<IDbCommand> commandFactory, string channelId, dynamic channel)
        {
            // Uses the same serializer settings as the reads, so the stored JSON keeps the format
            // produced by those settings.
            string jsonString = JsonConvert.SerializeObject(channel, jsonSettings);
            using (var updateCommand = commandFactory())
            {
                updateCommand.CommandText = ChannelUpdateQuery;
                AddParameter(updateCommand, "JSON", jsonString);
                AddParameter(updateCommand, "Id", channelId);
                updateCommand.ExecuteNonQuery();
            }
        }

        static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            var dataParameter = updateCommand.CreateParameter();
            dataParameter.ParameterName = name;
            dataParameter.Value = value;
            updateCommand.Parameters.Add(dataParameter);
        }
    }
}
