/*
 * Packages folder setup contract using a database command executor and home configuration; returns
 * a string.
 */
using Octopus.Core.Initialization;
using Octopus.Shared.Configuration;

namespace Octopus.Core.UpgradeScripts;

public interface IBuiltInFeedConfigurator
{
    string EnsurePackagesFolderIsConfigured(IDbCommandExecutor dbCommandExecutor, IHomeConfiguration homeConfiguration);
}
