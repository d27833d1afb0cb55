/*
 * Uses a database command executor and a home path converter to set up the packages folder, and
 * returns a string.
 */
using Octopus.Core.Initialization;
using Octopus.Core.Util;

namespace Octopus.Core.UpgradeScripts.Helpers
{
    public interface IBuiltInFeedConfigurator
    {
        string EnsurePackagesFolderIsConfigured(IDbCommandExecutor dbCommandExecutor, IHomeDirectoryPathConverter homeDirectoryPathConverter);
    }
}
