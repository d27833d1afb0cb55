/*
 * Makes sure the stored built-in feed configuration row names a packages directory, and returns
 * that directory as an absolute path. It reads the row's JSON and inserts a default row when none
 * exists. A blank directory is filled in as "Packages". A path under the home directory is stored
 * back in home-relative form. The result is then resolved to absolute through
 * HomeDirectoryPathConverter.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Shared.Configuration;

namespace Octopus.Core.UpgradeScripts;

internal class BuiltInFeedConfigurator : IBuiltInFeedConfigurator
{
    const string ConfigurationId = "builtinrepositoryconfigurations-single";
    readonly string fetchConfigurationQuery = $"SELECT JSON FROM [dbo].[Configuration] Where [Id] = '{ConfigurationId}'";
    readonly string insertConfigurationStatement = $"INSERT INTO [dbo].[Configuration] ([Id],[JSON]) VALUES ('{ConfigurationId}', @json)";
    readonly string updateConfigurationStatement = $"UPDATE [dbo].[Configuration] SET [JSON] = @json WHERE [Id] = '{ConfigurationId}'";

    public string EnsurePackagesFolderIsConfigured(IDbCommandExecutor dbCommandExecutor, IHomeConfiguration homeConfiguration)
    {
        var builtInFeedConfiguration = dbCommandExecutor.ExecuteScalar<string>(fetchConfigurationQuery);

        var homeDirectoryPathConverter = new HomeDirectoryPathConverter(homeConfiguration);

        if (string.IsNullOrWhiteSpace(builtInFeedConfiguration))
        {
            // Newtonsoft also serializes the getter-only Id, so the default JSON carries an Id
            // equal to ConfigurationId alongside "Packages".
            builtInFeedConfiguration = JsonConvert.SerializeObject(new BuiltInRepositoryConfiguration { PackagesDirectory = "Packages" });
            dbCommandExecutor.ExecuteNonQuery(insertConfigurationStatement, new Dictionary<string, object> { { "json", builtInFeedConfiguration } });
        }

        dynamic output = JObject.Parse(builtInFeedConfiguration);
        var outputPackagesDirectory = (string) output.PackagesDirectory;

        if (string.IsNullOrWhiteSpace(outputPackagesDirectory))
        {
            outputPackagesDirectory = "Packages";
            output.PackagesDirectory = outputPackagesDirectory;
            dbCommandExecutor.ExecuteNonQuery(updateConfigurationStatement, new Dictionary<string, object> { { "json", JsonConvert.SerializeObject(output) } });

            return homeDirectoryPathConverter.MakeAbsolute(outputPackagesDirectory);
        }

        var outputRelativeToHomeDirectory = homeDirectoryPathConverter.MakeRelativeToHome(outputPackagesDirectory);
        // An unchanged value means the path is not under the home directory, or is already
        // relative, so nothing is written back; e.g. with home /octopus, /data/Packages stays as
        // it is.
        if (outputRelativeToHomeDirectory == outputPackagesDirectory)
        {
            return homeDirectoryPathConverter.MakeAbsolute(outputPackagesDirectory);
        }

        // For example, with home /octopus and stored /octopus/Packages, "Packages" is saved and
        // /octopus/Packages is returned.
        output.PackagesDirectory = outputRelativeToHomeDirectory;
        dbCommandExecutor.ExecuteNonQuery(updateConfigurationStatement, new Dictionary<string, object> { { "json", JsonConvert.SerializeObject(output) } });

        return homeDirectoryPathConverter.MakeAbsolute(outputRelativeToHomeDirectory);
    }
}
