/*
 * Moves two built-in feed settings out of Configuration documents and onto the built-in feed row
 * in Spaces-1, then rewrites those documents without them. The feed row is created first if it is
 * missing. The repo-sync flag is read from the 'features' document, and the retention TimeSpan is
 * read from 'builtinrepositoryconfigurations-single'. A new feed JSON with an embedded type name
 * is written, after which each configuration document is reduced to the one setting it keeps. The
 * jsonSettings field is shared and its TypeNameHandling is switched midway, so the order of the
 * serialise calls matters.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0168MigrateConfigurationToFeed : DbCommandUpgradeScript
{
    readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
    const string SelectFeaturesSql = "SELECT JSON FROM [dbo].[Configuration] WHERE [Id] = 'features'";
    const string SelectBuiltInRepositoryConfigurationsSql = "SELECT [JSON] FROM [dbo].[Configuration] WHERE [Id] = 'builtinrepositoryconfigurations-single'";
    const string SelectBuiltInFeedSql = "SELECT JSON FROM [dbo].[Feed] WHERE [Id]='feeds-builtin' AND [SpaceId]='Spaces-1'";

    /// <summary>
    /// The defaults inserted here are replaced by the UPDATE later in this same run.
    /// </summary>
    const string InsertBuiltInFeedSql = @"INSERT INTO [dbo].[Feed] ([Id],[Name],[FeedUri],[JSON],[FeedType],[SpaceId])
                VALUES ('feeds-builtin','CalvaDor (built-in)','octopus://','{""$type"":""Octopus.Core.Model.Feed.BuiltInFeed, Octopus.Core"",""DeleteUnreleasedPackagesAfterDays"":null,""IsBuiltInRepoSyncEnabled"":false,""Username"":"""",""Password"":null}','BuiltIn','Spaces-1')";

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        log.LogInformation("Migrate feature settings to builtin feed.");

        var isBuiltInRepoSyncEnabled = false;
        int? deleteUnreleasedPackagesAfterDays = null;
        OldFeaturesConfiguration? oldFeaturesConfiguration = null;
        OldBuiltInRepositoryConfiguration? oldBuiltInRepositoryConfiguration = null;

        // An empty or missing result means no built-in feed row exists in Spaces-1.
        var existingBuiltInFeedConfiguration = commandFactory.ExecuteScalar<string>(SelectBuiltInFeedSql);

        // In some of legacy configurations the builtin feed doesn't exist. Create it here if that's the case
        if (string.IsNullOrWhiteSpace(existingBuiltInFeedConfiguration))
        {
            // Ensure the builtin feed exists. It should be created when the library creates on first server start up, but keep this
            // here just to be on the safe side.
            commandFactory.ExecuteNonQuery(InsertBuiltInFeedSql);
        }

        {
            // These reads take place whether the feed existed or was just inserted, so the settings
            // are carried onto the feed before the documents below are rewritten without them.
            var existingFeaturesConfiguration = commandFactory.ExecuteScalar<string>(SelectFeaturesSql);
            if (!string.IsNullOrWhiteSpace(existingFeaturesConfiguration))
            {
                oldFeaturesConfiguration = JsonConvert.DeserializeObject<OldFeaturesConfiguration>(existingFeaturesConfiguration, jsonSettings)!;
                isBuiltInRepoSyncEnabled = oldFeaturesConfiguration.IsBuiltInRepoSyncEnabled;
            }

            var existingBuiltInRepositoryConfiguration = commandFactory.ExecuteScalar<string>(SelectBuiltInRepositoryConfigurationsSql);
            if (!string.IsNullOrWhiteSpace(existingBuiltInRepositoryConfiguration))
            {
                oldBuiltInRepositoryConfiguration = JsonConvert.DeserializeObject<OldBuiltInRepositoryConfiguration>(existingBuiltInRepositoryConfiguration, jsonSettings)!;
                if (oldBuiltInRepositoryConfiguration.DeleteUnreleasedPackagesAfter.HasValue)
                {
                    // Ceiling rounds partial days up, so 36 hours (1.5 days) becomes 2 and exactly
                    // 30 days stays 30.
                    deleteUnreleasedPackagesAfterDays = (int)Math.Ceiling(oldBuiltInRepositoryConfiguration.DeleteUnreleasedPackagesAfter.Value.TotalDays);
                }
            }

            // Important - set the TypeNameHandling to All before doing this so the type information is embedded in the JSON so we know what to deserialize back into
            jsonSettings.TypeNameHandling = TypeNameHandling.All;
            existingBuiltInFeedConfiguration = JsonConvert.SerializeObject(
                new NewBuiltInFeed
                {
                    DeleteUnreleasedPackagesAfterDays =
                        deleteUnreleasedPackagesAfterDays,
                    IsBuiltInRepoSyncEnabled = isBuiltInRepoSyncEnabled
                }, jsonSettings);

            // The later configuration documents are serialised with Auto rather than All.
            jsonSettings.TypeNameHandling = TypeNameHandling.Auto;
            // Only the type name part of "$type" is rewritten to the model type, so the stored
            // feed loads as BuiltInFeed. The assembly name written by the serialiser stays as it
            // was.
            existingBuiltInFeedConfiguration = existingBuiltInFeedConfiguration.Replace(typeof(NewBuiltInFeed).FullName!, "Octopus.Core.Model.Feed.BuiltInFeed");
            using (var command = commandFactory.Invoke())
            {
                // The whole JSON is replaced, so Username becomes "" and Password null, taken from
                // the NewBuiltInFeed defaults. FeedType is forced to 'BuiltIn'.
                command.CommandText = "UPDATE [dbo].[Feed] SET JSON=@JSON, FeedType='BuiltIn' WHERE Id='feeds-builtin' AND [SpaceId]='Spaces-1'";
                command.AddParameter("JSON", existingBuiltInFeedConfiguration);
                command.ExecuteNonQuery();
            }
        }

        // The documents were already read above; these reads run only when one was missing there.
        if (oldFeaturesConfiguration == null)
        {
            var existingFeaturesConfiguration = commandFactory.ExecuteScalar<string>(SelectFeaturesSql);
            if (!string.IsNullOrWhiteSpace(existingFeaturesConfiguration))
            {
                oldFeaturesConfiguration = JsonConvert.DeserializeObject<OldFeaturesConfiguration>(existingFeaturesConfiguration, jsonSettings)!;
            }
        }

        // The features document keeps only the community templates flag. The repo-sync flag is
        // dropped because it now lives on the feed.
        if (oldFeaturesConfiguration != null)
        {
            var jsonToPersist = JsonConvert.SerializeObject(
                new NewFeaturesConfiguration
                {
                    IsCommunityActionTemplatesEnabled = oldFeaturesConfiguration!.IsCommunityActionTemplatesEnabled
                }, jsonSettings);
            QueryHelperExtensionMethods.UpdateJson(commandFactory, "Configuration", "features", jsonToPersist);
        }

        if (oldBuiltInRepositoryConfiguration == null)
        {
            var existingBuiltInRepositoryConfiguration = commandFactory.ExecuteScalar<string>(SelectBuiltInRepositoryConfigurationsSql);
            if (!string.IsNullOrWhiteSpace(existingBuiltInRepositoryConfiguration))
            {
                oldBuiltInRepositoryConfiguration = JsonConvert.DeserializeObject<OldBuiltInRepositoryConfiguration>(existingBuiltInRepositoryConfiguration, jsonSettings)!;
            }
        }

        // It needs to be a seperate if statment or we will have a null warning on for value that is not null
        if (oldBuiltInRepositoryConfiguration != null)
        {
            var jsonToPersist = JsonConvert.SerializeObject(
                new NewBuiltInRepositoryConfiguration
                {
                    PackagesDirectory = oldBuiltInRepositoryConfiguration!.PackagesDirectory
                }, jsonSettings);

            QueryHelperExtensionMethods.UpdateJson(commandFactory, "Configuration", "builtinrepositoryconfigurations-single", jsonToPersist);
        }
    }

    /// <summary>
    /// If a property is absent from the old JSON, IsCommunityActionTemplatesEnabled stays true, so
    /// a document without it keeps templates enabled after the rewrite.
    /// </summary>
    class OldFeaturesConfiguration
    {
        public bool IsBuiltInRepoSyncEnabled { get; set; }
        public bool IsCommunityActionTemplatesEnabled { get; set; } = true;
    }

    class OldBuiltInRepositoryConfiguration
    {
        public TimeSpan? DeleteUnreleasedPackagesAfter { get; set; }
        public string? PackagesDirectory { get; set; }
    }

    class NewBuiltInRepositoryConfiguration
    {
        public string? PackagesDirectory { get; set; }
    }

    class NewFeaturesConfiguration
    {
        public bool IsCommunityActionTemplatesEnabled { get; set; } = true;
    }

    /// <summary>
    /// The Username and Password defaults match the values in the insert literal above.
    /// </summary>
    class NewBuiltInFeed
    {
        public int? DeleteUnreleasedPackagesAfterDays { get; set; }
        public bool IsBuiltInRepoSyncEnabled { get; set; }
        public string Username { get; set; } = "";
        public string? Password { get; set; }
    }
}
