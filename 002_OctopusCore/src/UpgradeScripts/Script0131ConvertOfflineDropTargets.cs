/*
 * Rewrites the stored JSON of every machine row whose CommunicationStyle is OfflineDrop, moving
 * the endpoint's DropFolderPath into a Destination object of type FileSystem. Rows are streamed
 * one at a time, and each is parsed, edited in place, reserialized and written back by Id.
 */
using System.Collections.Generic;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0131ConvertOfflineDropTargets : DbCommandExecutorUpgradeScript
    {
        static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        const string MachineQuery = "SELECT Id, JSON FROM [dbo].[Machine] WHERE [CommunicationStyle] = 'OfflineDrop'";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            foreach (var entity in commandExecutor.Stream(MachineQuery, r => new {Id = (string)r["Id"], Json = (string)r["JSON"]})) 
            {
                log.LogInformation($"Processing {entity.Id}");
                var json = (JObject) JsonConvert.DeserializeObject(entity.Json, JsonSettings);
                var endpoint = (JObject)json.GetValue("Endpoint");

                // A Destination that already exists is kept as is. DropFolderPath is still removed
                // below, so running this again changes nothing further.
                if (endpoint.TryGetValue("Destination", out _) == false)
                {
                    var existingDropFolder = endpoint.Value<string>("DropFolderPath");
                    // A missing or null DropFolderPath gives an empty path, e.g.
                    // {"Type":"FileSystem","Path":""}.
                    endpoint.Add("Destination", JToken.FromObject(new {Type = "FileSystem", Path = existingDropFolder ?? ""}));
                }

                endpoint.Remove("DropFolderPath");
                // Uses the same serializer settings as the parse, so the read and the write share
                // one configuration.
                var updatedJson = JsonConvert.SerializeObject(json, JsonSettings);
                commandExecutor.UpdateJson("Machine", entity.Id, updatedJson);
            }
        }
    }
}
