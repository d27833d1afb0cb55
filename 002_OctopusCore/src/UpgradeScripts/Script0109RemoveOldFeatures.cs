/*
 * Rewrites the single 'features' Configuration document by reading it into
 * ScriptFeaturesConfiguration and serializing it back, so JSON properties without a matching
 * member are not carried over.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using DbUp.Engine.Output;

namespace Octopus.Core.UpgradeScripts
{
    // v2018.9.0
    // * Remove the checklist features
    public class Script0109RemoveOldFeatures : DbCommandUpgradeScript
    {
        private const string SelectFeaturesSql = "SELECT JSON FROM [dbo].[Configuration] WHERE [Id] = 'features'";
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<System.Data.IDbCommand> commandFactory, IUpgradeLog log)
        {
            log.LogInformation("Removing old features from configuration.");

            var json = commandFactory.ExecuteScalar<string>(SelectFeaturesSql);
            // No row or a blank document leaves nothing to rewrite.
            if (string.IsNullOrWhiteSpace(json))
                return;

            var config = JsonConvert.DeserializeObject<ScriptFeaturesConfiguration>(json, jsonSettings);

            json = JsonConvert.SerializeObject(config, jsonSettings);
            commandFactory.UpdateJson("Configuration", "features", json);
        }

        private class ScriptFeaturesConfiguration
        {
            public bool IsBuiltInRepoSyncEnabled { get; set; }
            /// <summary>
            /// Get-only, so it is written with this constant value and never read from the stored
            /// JSON.
            /// </summary>
            public string Name { get { return "Features Configuration"; } }
            /// <summary>
            /// Stays true when the stored JSON has no such property.
            /// </summary>
            public bool IsCommunityActionTemplatesEnabled { get; set; } = true;
        }
    }
}
