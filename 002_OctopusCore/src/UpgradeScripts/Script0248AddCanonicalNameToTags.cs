/*
 * Adds a CanonicalName to every tag inside each TagSet row's JSON and writes the JSON back. The
 * name is built from the tag set's Name column and the tag's own Name. All rows are read into an
 * array before any update runs.
 */
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0248AddCanonicalNameToTags : DbCommandExecutorUpgradeScript
    {
        private const string SelectTagSetsQuery = "SELECT Id, Name, JSON from [dbo].[TagSet]";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            var tagSets = commandExecutor.Stream(SelectTagSetsQuery, TagSetRecord.FromRecord)
                .ToArray();

            foreach (var tagSet in tagSets)
            {
                var tagSetName = tagSet.Name;
                foreach (var tag in tagSet.Tags)
                {
                    var tagName = tag["Name"];
                    // For a tag set named Region and a tag named East this gives Region/East; any
                    // existing CanonicalName is overwritten.
                    var canonicalName = $"{tagSetName}/{tagName}";

                    tag["CanonicalName"] = canonicalName;
                }

                var json = tagSet.JObject.ToString(Formatting.None);

                commandExecutor.UpdateJson("TagSet", tagSet.Id, json);
            }
        }

        class TagSetRecord
        {
            TagSetRecord(string id, string name, JObject jObject)
            {
                Id = id;
                Name = name;
                JObject = jObject;
            }

            public string Id { get; }
            public string Name { get; }
            public JObject JObject { get; }
            public JToken Tags => JObject["Tags"];

            /// <summary>
            /// JSON is parsed once per row, and Tags reads from that same JObject, so edits to tags
            /// show up when it is serialized in Execute.
            /// </summary>
            public static TagSetRecord FromRecord(IDataRecord record) => new TagSetRecord(record["Id"].ToString(), record["Name"].ToString(), JObject.Parse(record["JSON"].ToString()));
        }
    }
}
