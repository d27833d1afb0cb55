/*
 * Converts the single Action.SourceEnvironmentId of scheduled DeployLatestReleaseAction project
 * triggers into a one-element SourceEnvironmentIds array. Each matching row is passed through
 * Transform and then written back by Id with UpdateJson.
 */
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0234ProjectTriggerSourceEnvironmentIds : DbCommandExecutorUpgradeScript
{
    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        log.LogInformation("Moving StartTime from scheduled project triggers from CRON expression");

        var triggers = commandExecutor.Stream("SELECT [Id], [JSON] FROM dbo.[ProjectTrigger] WHERE TriggerType = 'Scheduled' AND TriggerActionType = 'DeployLatestReleaseAction'", row => (Id: (string)row[0], Json: (string)row[1]));
        foreach (var (id, json) in triggers)
        {
            var payload = Transform(json);

            commandExecutor.UpdateJson("ProjectTrigger", id, payload);
        }
    }

    /// <summary>
    /// Transform touches the database only through its caller. It expects Action and
    /// Action.SourceEnvironmentId to be present: {"SourceEnvironmentId":"Environments-1"} becomes
    /// {"SourceEnvironmentIds":["Environments-1"]}, and every other property is kept.
    /// </summary>
    internal static string Transform(string json)
    {
        var obj = JsonConvert.DeserializeObject<JObject>(json, JsonSettings)!;
        var action = (JObject)obj["Action"]!;

        var sourceEnvironmentId = action["SourceEnvironmentId"].Value<string>()!;
        action.Remove("SourceEnvironmentId");
        action["SourceEnvironmentIds"] = new JArray(sourceEnvironmentId);

        return JsonConvert.SerializeObject(obj, JsonSettings);
    }

    static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
}
