/*
 * Rewrites the stored features configuration by passing it through ScriptFeaturesConfiguration.
 * The row's JSON is deserialised into that class, serialised again and saved with UpdateJson, so
 * the saved JSON holds the members the class declares. When there is no features row, or its JSON
 * is blank, nothing is changed.
 */
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0233RemoveOldFeatures : DbCommandExecutorUpgradeScript
{
    readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    const string SelectFeaturesSql = "SELECT JSON FROM [dbo].[Configuration] WHERE [Id] = 'features'";

    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        log.LogInformation("Removing old features from configuration.");

        var featuresJson = commandExecutor.ExecuteScalar<string>(SelectFeaturesSql);
        if (string.IsNullOrWhiteSpace(featuresJson))
        {
            return;
        }
        // The three Is…Enabled flags default to true when absent. Name has only a getter, so it is
        // written out as "Features Configuration" no matter what was stored.
        var features = JsonConvert.DeserializeObject<ScriptFeaturesConfiguration>(featuresJson, jsonSettings);
        featuresJson = JsonConvert.SerializeObject(features, jsonSettings);
        commandExecutor.UpdateJson("Configuration", "features", featuresJson);
    }

    class ScriptFeaturesConfiguration
    {
        public bool IsBuiltInWorkerEnabled { get; set; } = true;
        public bool IsCommunityActionTemplatesEnabled { get; set; } = true;
        public bool IsHelpSidebarEnabled { get; set; } = true;
        public string HelpSidebarSupportLink { get; set; }

        public string Name => "Features Configuration";
        public bool SerializeArtifactWrites { get; set; }
    }
}
