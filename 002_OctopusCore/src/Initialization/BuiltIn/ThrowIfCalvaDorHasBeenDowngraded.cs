using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Installation;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Versioning.Semver;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

/// <summary>
/// Stops startup when the newest recorded installation is a later release than the running server,
/// guarding data written by a newer schema.
/// </summary>
public class ThrowIfCalvaDorHasBeenDowngraded : IInitializeRelationalStore
{
    readonly ILogger logger;

    /// <summary>
    /// A static flag set before initialisation, not per instance; when true the whole check and its
    /// database query are skipped.
    /// </summary>
    public static bool SkipDatabaseCompatibilityCheck = false;
    
    public ThrowIfCalvaDorHasBeenDowngraded(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        if (SkipDatabaseCompatibilityCheck)
        {
            logger.Information("Skipping database compatibility check as requested.");
            return;
        }

        {
            using var transaction = await store.BeginTransactionAsync(nameof(ThrowIfCalvaDorHasBeenDowngraded), cancellationToken, IsolationLevel.ReadCommitted);
            {
                // Rows with no version are ignored. The most recently installed row wins, even if
                // a higher version was installed earlier.
                var latestCalvaDorUpgrade = await transaction
                    .Query<CalvaDorInstallationHistory>()
                    .Where(x => x.Version != null)
                    .OrderByDescending(h => h.Installed)
                    .FirstOrDefaultAsync(cancellationToken);

                Initialize(latestCalvaDorUpgrade?.Version, new SemanticVersion(OctopusApplication.InformationalVersion));
            }
        }

    }
    
    /// <summary>
    /// Split out from the database query so the comparison can be called directly with two
    /// versions.
    /// </summary>
    internal void Initialize(SemanticVersion latestInstalledVersion, SemanticVersion currentlyRunningVersion)
    {
        if (currentlyRunningVersion.Major == 0)
        {
            // If the current server is running a build version of 0.0.0, we don't want to throw. We would have
            // protected against someone trying to downgrade - so as a final exception to the rule, let someone
            // run a brand new local server using an older database.
            return;
        }

        if (latestInstalledVersion == null)
        {
            // If this is a fresh install, then there are no prior values to check against
            return;
        }

        // A strictly newer running version passes. Otherwise the number parts must match exactly,
        // so 2.6.4 on a 2.6.5 database falls through to the error.
        if (currentlyRunningVersion > latestInstalledVersion)
        {
            // If the version being installed is newer than what was in the database, then all good.
            return;
        }

        if (currentlyRunningVersion.Major == latestInstalledVersion.Major && currentlyRunningVersion.Minor == latestInstalledVersion.Minor &&
            currentlyRunningVersion.Patch == latestInstalledVersion.Patch)
        {
            // If it is the same version, then all good. This ignores pre-release or build metadata, so Octopus 2.6.5 matches Octopus 2.6.5-mybranch1234. :)
            return;
        }

        // The message shows only major.minor.patch, dropping pre-release labels. For example,
        // 2.6.5-mybranch1234 is reported as 2.6.5.
        var installedVersion = new SemanticVersion(latestInstalledVersion.Major, latestInstalledVersion.Minor, latestInstalledVersion.Patch);
        var errorMessage = new System.Text.StringBuilder();
        errorMessage.AppendLine($"CalvaDor has been stopped to protect your data. It looks like you are trying to run CalvaDor {currentlyRunningVersion} using the database designed for CalvaDor {installedVersion}.");
        errorMessage.AppendLine("Here are some options to get your server running again:");
        errorMessage.AppendLine($"1. Install CalvaDor {installedVersion} or newer.");
        errorMessage.AppendLine($"2. Restore a database backup which is compatible with CalvaDor {currentlyRunningVersion}.");
        errorMessage.AppendLine($"3. Use the --skipDatabaseCompatibilityCheck parameter. Only do this if you are 100% sure you want to run CalvaDor {currentlyRunningVersion} with a newer database. Beware: This may result in data corruption or unexpected behaviour from your CalvaDor.");
        errorMessage.AppendLine("If these options do not help, please reach out to support@vendor.example.");
        // The full recovery steps go only to the log; the exception text stays short and points
        // the operator there.
        this.logger.Error("{ErrorMessage:l}", errorMessage.ToString());
        throw new Exception($"CalvaDor {currentlyRunningVersion} is not compatible with this database. The database requires CalvaDor {installedVersion} or later. The CalvaDor log contains information to help get your server running again.");
    }
}
