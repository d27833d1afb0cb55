/*
 * Turns the built-in worker feature on by setting IsBuiltInWorkerEnabled to true in the JSON of
 * the 'features' configuration row, then saves it through UpdateJson.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0115AddFeatureToTurnOffBuiltinWorker : DbCommandUpgradeScript
{
    const string SelectFeaturesSql = "SELECT JSON FROM [dbo].[Configuration] WHERE [Id] = 'features'";

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        var currentJson = commandFactory.ExecuteScalar<string>(SelectFeaturesSql);
        // A missing, empty or whitespace-only value starts from an empty object. Otherwise the
        // existing properties are kept and only this flag changes.
        var json = string.IsNullOrWhiteSpace(currentJson) ? new JObject() : JObject.Parse(currentJson);

        log.LogInformation("Adding feature option to turn Built-in Worker on/off.");
        log.LogInformation("Setting Built-in Worker to on.");
        // Overwrites any earlier value, so a previously disabled worker is switched back on.
        json["IsBuiltInWorkerEnabled"] = true;

        commandFactory.UpdateJson("Configuration", "features", json.ToString());
    }
}
