/*
 * Removes action ids from each Channel's version rules when they no longer name an action in the
 * project's deployment process, and deletes any rule left with no actions. Execute reads every
 * channel row and the deployment processes that projects point to, keyed by OwnerId. FixChannels
 * parses both, edits the channel JSON tokens in place and returns only the channels it changed.
 * Execute then writes those back one at a time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0109FixChannelsWithOrphanedVersionRules : DbCommandUpgradeScript
    {
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        public override void Execute(Func<System.Data.IDbCommand> commandFactory, DbUp.Engine.Output.IUpgradeLog log)
        {
            log.LogInformation("Checking for Channels with orphaned version rules and fixing as necessary.");

            var channels = commandFactory
                .Execute("SELECT [Id], [ProjectId], [JSON] FROM [Channel]")
                .Select(list => new ChannelDocument
                {
                    ChannelId = (string) list[0],
                    ProjectId = (string) list[1],
                    Json = (string) list[2]
                });

            // Keyed by OwnerId, which FixChannels matches against each channel's ProjectId;
            // ToDictionary throws if two processes share an owner.
            var projectDeploymentProcess = commandFactory
                .Execute("SELECT [OwnerId], [JSON] FROM [DeploymentProcess] WHERE [Id] IN (SELECT [DeploymentProcessId] FROM [Project])")
                .ToDictionary(list => (string)list[0], list => (string)list[1]);

            foreach(var channel in FixChannels(channels, projectDeploymentProcess))
            {
                commandFactory.UpdateJson("Channel", channel.ChannelId, channel.Json);
            }
        }

        public List<ChannelDocument> FixChannels(IEnumerable<ChannelDocument> channels, Dictionary<string, string> projectDeploymentProcess)
        {
            // Flattens each process to the Id of every action in every step, e.g. Steps [{Actions
            // [{Id A1},{Id A2}]},{Actions [{Id A3}]}] gives [A1, A2, A3].
            var projectValidActions = projectDeploymentProcess.ToDictionary(
                pair => pair.Key,
                pair =>
                {
                    var json = (JObject)JsonConvert.DeserializeObject(pair.Value, jsonSettings);
                    var steps = json.SelectTokens("$.Steps[*].Actions[*].Id");
                    return steps.Select(token => token.ToString()).ToList();
                }
            );

            var updatedChannels = new List<ChannelDocument>();
            foreach(var channel in channels)
            {
                var updated = false;
                var document = (JObject)JsonConvert.DeserializeObject(channel.Json, jsonSettings);
                // Materialized before the loop because rules may be removed from the document
                // while iterating.
                var rules = document.SelectTokens("$.Rules[*]").ToList();
                foreach(var rule in rules)
                {
                    var actions = rule.SelectTokens("$.Actions[*]").ToList();
                    // Indexing by ProjectId requires every channel's project to have an entry; a
                    // missing one throws KeyNotFoundException when the query is enumerated on the
                    // next line.
                    var invalidActions = actions.Where(token => !projectValidActions[channel.ProjectId].Contains(token.ToString()));
                    foreach(var action in invalidActions.ToList())
                    {
                        action.Remove();
                        updated = true;
                    }

                    // Queried again after the removals: a rule with actions [A1, X] keeps A1 and
                    // survives, while [X] loses X and then the rule itself; a rule that started
                    // with no actions is removed as well.
                    var validActions = rule.SelectTokens("$.Actions[*]");
                    if(!validActions.Any())
                    {
                        rule.Remove();
                        updated = true;
                    }
                }

                // Only changed documents are serialized, so unchanged channels are never written
                // back.
                if(updated)
                {
                    updatedChannels.Add(new ChannelDocument
                    {
                        ChannelId = channel.ChannelId,
                        ProjectId = channel.ProjectId,
                        Json = JsonConvert.SerializeObject(document, jsonSettings)
                    });
                }
            }

            return updatedChannels;
        }

        public struct ChannelDocument
        {
            public string ChannelId { get; set; }
            public string ProjectId { get; set; }
            public string Json { get; set; }
        }
   }
}
