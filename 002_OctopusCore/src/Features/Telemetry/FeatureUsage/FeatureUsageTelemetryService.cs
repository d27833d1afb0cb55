/*
 * Gathers feature usage telemetry from every registered collector, merges it into one dictionary,
 * saves a copy to disk and can upload it. GetTelemetry runs the system collectors, then each space
 * collector once per space, then the same space collectors across all spaces. It merges those
 * three results under lowercased keys and then stamps a version and a collection time. When one
 * collector throws, the exception is logged and that collector is skipped, so the others still
 * run. SendTelemetry wraps GetTelemetry, builds the upload address from the installation id and
 * posts the JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Collectors;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Util.WebClient;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Telemetry.FeatureUsage;

public class FeatureUsageTelemetryService : ITelemetryService
{
    private readonly IReadOnlyDocumentStore<Space, string> spaceStore;
    private readonly IReadOnlyDocumentStore<UpgradeAvailability, string> upgradeAvailabilityStore;
    /// <summary>
    /// Each space collector is called once per space through CollectForSpace and once more through
    /// CollectForAllSpaces. The collection variants may return several entries per call.
    /// </summary>
    private readonly IEnumerable<ISpaceTelemetryCollector> spaceTelemetryCollectors;
    private readonly IEnumerable<ISpaceTelemetryCollectionCollector> spaceTelemetryCollectionCollectors;
    private readonly IEnumerable<ISystemTelemetryCollector> systemTelemetryCollectors;
    private readonly IEnumerable<ISystemTelemetryCollectionCollector> systemTelemetryCollectionCollectors;
    private readonly IWebClient webClient;
    private readonly ILogger systemLog;
    private readonly IOctopusFileSystem fileSystem;
    private readonly IOctopusPaths octopusPaths;
    private readonly IClock clock;

    /// <summary>
    /// Name of the JSON file in the telemetry directory; CacheTelemetry overwrites it on every
    /// GetTelemetry call.
    /// </summary>
    public static string Filename = "OctopusFeatureUsage.json";
    /// <summary>
    /// Top-level key that holds the UTC instant of collection, written in round-trip "o" format
    /// with the invariant culture.
    /// </summary>
    public static string TelemetryCacheTimeKey = "collection-time-utc";

    public FeatureUsageTelemetryService(IReadOnlyDocumentStore<Space, string> spaceStore,
        IReadOnlyDocumentStore<UpgradeAvailability, string> upgradeAvailabilityStore,
        IEnumerable<ISpaceTelemetryCollector> spaceTelemetryCollectors,
        IEnumerable<ISpaceTelemetryCollectionCollector> spaceTelemetryCollectionCollectors,
        IEnumerable<ISystemTelemetryCollector> systemTelemetryCollectors,
        IEnumerable<ISystemTelemetryCollectionCollector> systemTelemetryCollectionCollectors,
        IWebClient webClient,
        ILogger systemLog,
        IOctopusFileSystem fileSystem,
        IOctopusPaths octopusPaths,
        IClock clock)
    {
        this.spaceStore = spaceStore;
        this.upgradeAvailabilityStore = upgradeAvailabilityStore;
        this.spaceTelemetryCollectors = spaceTelemetryCollectors;
        this.spaceTelemetryCollectionCollectors = spaceTelemetryCollectionCollectors;
        this.systemTelemetryCollectors = systemTelemetryCollectors;
        this.systemTelemetryCollectionCollectors = systemTelemetryCollectionCollectors;
        this.webClient = webClient;
        this.systemLog = systemLog;
        this.fileSystem = fileSystem;
        this.octopusPaths = octopusPaths;
        this.clock = clock;
    }

    /// <summary>
    /// Collects in a fixed order: system, then per-space, then all-spaces. That order decides which
    /// value survives when two keys clash during the merge.
    /// </summary>
    public async Task<Dictionary<string, object>> GetTelemetry(ILog log, CancellationToken cancellationToken)
    {
        var systemTelemetry = await CollectTelemetryFromSystem(log, cancellationToken);
        var spacesTelemetry = await CollectTelemetryFromSpaces(log, cancellationToken);
        var allSpacesTelemetry = await CollectTelemetryFromAllSpaces(log, cancellationToken);

        var telemetry = new Dictionary<string, object>();
        void AddWithLowercasedKey(KeyValuePair<string, object> telemetryItem)
        {
            var (key, value) = telemetryItem;
            // TryAdd keeps the first value. A system key "Foo" and an all-spaces key "foo" both
            // become "foo", so the system value wins and the other is dropped without a log entry.
            // Only top-level keys are lowercased; the per-space dictionaries under "spaces" keep
            // their collectors' casing.
            telemetry.TryAdd(key.ToLowerInvariant(), value);
        }
            
        foreach (var telemetryItem in systemTelemetry)
            AddWithLowercasedKey(telemetryItem);

        foreach (var telemetryItem in spacesTelemetry)
            AddWithLowercasedKey(telemetryItem);

        foreach (var telemetryItem in allSpacesTelemetry)
            AddWithLowercasedKey(telemetryItem);

        telemetry.Add("version", "2");
        telemetry.Add(TelemetryCacheTimeKey, clock.GetUtcTime().ToString("o", CultureInfo.InvariantCulture));

        // The file is written before returning, so each call refreshes the cached copy even when
        // nothing is sent. An exception from the file system here reaches the caller.
        CacheTelemetry(telemetry);

        return telemetry;
    }

    public async Task SendTelemetry(ILog log, CancellationToken cancellationToken)
    {
        // Declared outside the try so the catch can name the destination. It stays null when
        // building the address itself failed.
        Uri? octofrontUri = null;
        try
        {
            octofrontUri = await BuildOctofrontUri(cancellationToken);

            log.Info("Collecting");
            var telemetry = await GetTelemetry(log, cancellationToken);
            var content = JsonConvert.SerializeObject(telemetry);

            // Only the host is logged at info level. The full payload is logged at verbose level,
            // and only after a successful upload.
            log.InfoFormat("Sending to {0}", octofrontUri.Host);
            await webClient.UploadString(octofrontUri, content, cancellationToken);
            log.VerboseFormat("Feature usage telemetry delivered, with payload: {0}", content);
        }
        catch (Exception e)
        {
            // Any exception from building the address, collecting, caching or uploading ends here.
            // The system log gets the exception and destination, and the task log gets the
            // message, then the stack trace when there is one.
            systemLog.Warning(e, "Could not send feature usage telemetry to {Destination}", octofrontUri);
            log.Warn("Could not send feature usage telemetry");
            log.Warn(e.Message);
            if (e.StackTrace != null)
                log.Warn(e.StackTrace);
        }
    }

    /// <summary>
    /// Reads the singleton upgrade availability document for the installation id. That id, followed
    /// by GetTag's result, is appended as the installId parameter after currentVersion, with no
    /// escaping.
    /// </summary>
    private async Task<Uri> BuildOctofrontUri(CancellationToken cancellationToken)
    {
        var upgradeAvailability = await upgradeAvailabilityStore.GetAsync(UpgradeAvailability.SingletonId, cancellationToken);
        var uriBuilder = new StringBuilder("https://vendor.example/download/upgrade/v3");
        uriBuilder.Append("?");
        uriBuilder.Append("currentVersion").Append("=").Append(OctopusApplication.NuGetVersion);
        uriBuilder.Append("&");
        uriBuilder.Append("installId").Append("=").Append(upgradeAvailability.InstallationId + GetTag());
        var uri = new Uri(uriBuilder.ToString());
        return uri;
    }

    private string GetTag()
    {
        return string.Empty;
    }

    public void CleanUp()
    {
    }

    /// <summary>
    /// Asks each space collector for one result covering all spaces at once. Add throws on a
    /// repeated key, and that throw is caught like any other collector failure. For a collection
    /// collector, the entries added before the duplicate stay and the rest are lost.
    /// </summary>
    private async Task<Dictionary<string, object>> CollectTelemetryFromAllSpaces(ILog log, CancellationToken cancellationToken)
    {
        var telemetry = new Dictionary<string, object>();
        foreach (var spaceTelemetryCollector in spaceTelemetryCollectors)
            try
            {
                var (key, value) = await spaceTelemetryCollector.CollectForAllSpaces(cancellationToken);
                telemetry.Add(key, value);
            }
            catch (Exception ex)
            {
                LogUnableToCollect(log, spaceTelemetryCollector, ex);
            }
            
        foreach (var spaceTelemetryCollectionCollector in spaceTelemetryCollectionCollectors)
            try
            {
                var kvp = await spaceTelemetryCollectionCollector.CollectForAllSpaces(cancellationToken);
                foreach (var (key, value) in kvp)
                    telemetry.Add(key, value);
            }
            catch (Exception ex)
            {
                LogUnableToCollect(log, spaceTelemetryCollectionCollector, ex);
            }

        return telemetry;
    }

    private async Task<Dictionary<string, object>> CollectTelemetryFromSpaces(ILog log, CancellationToken cancellationToken)
    {
        // Loads every space in one query, through a user context with all permissions and a full
        // table cache. With no spaces, the result still holds "spaces" as an empty list.
        var spaces = await spaceStore.AsUserWithAllPermissions().WithFullTableCache().Query().ToListAsync(cancellationToken);
            
        var telemetry = new Dictionary<string, object>();
        var spacesCollection = new List<Dictionary<string, object>>();
            
        foreach (var space in spaces)
        {
            // Each space gets its own dictionary, so collectors can reuse the same keys across
            // spaces without clashing.
            var spaceTelemetry = new Dictionary<string, object>();
                
            foreach (var spaceTelemetryCollector in spaceTelemetryCollectors)
                try
                {
                    var (key, value) = await spaceTelemetryCollector.CollectForSpace(space.Id.ToSpaceId(), cancellationToken);
                    spaceTelemetry.Add(key, value);
                }
                catch (Exception ex)
                {
                    LogUnableToCollect(log, spaceTelemetryCollector, ex);
                }

            foreach (var spaceTelemetryCollectionCollector in spaceTelemetryCollectionCollectors)
                try
                {
                    var kvp = await spaceTelemetryCollectionCollector.CollectForSpace(space.Id.ToSpaceId(), cancellationToken);
                    foreach (var (key, value) in kvp)
                        spaceTelemetry.Add(key, value);
                }
                catch (Exception ex)
                {
                    LogUnableToCollect(log, spaceTelemetryCollectionCollector, ex);
                }

            // Added after the collectors, so every space entry carries the default-space flag even
            // when all of its collectors failed.
            spaceTelemetry.Add("isdefaultspace", space.IsDefault);
            spacesCollection.Add(spaceTelemetry);
        }

        telemetry.Add("spaces", spacesCollection);

        return telemetry;
    }

    /// <summary>
    /// Runs the single-value system collectors first, then the multi-entry ones, into one flat
    /// dictionary. GetTelemetry merges this dictionary ahead of the space data.
    /// </summary>
    private async Task<Dictionary<string, object>> CollectTelemetryFromSystem(ILog log, CancellationToken cancellationToken)
    {
        var telemetry = new Dictionary<string, object>();
        foreach (var systemTelemetryCollector in systemTelemetryCollectors)
            try
            {
                var (key, value) = await systemTelemetryCollector.Collect(cancellationToken);
                telemetry.Add(key, value);
            }
            catch (Exception ex)
            {
                LogUnableToCollect(log, systemTelemetryCollector, ex);
            }

        foreach (var systemTelemetryCollectionCollector in systemTelemetryCollectionCollectors)
            try
            {
                var kvp = await systemTelemetryCollectionCollector.Collect(cancellationToken);
                foreach (var (key, value) in kvp)
                    telemetry.Add(key, value);
            }
            catch (Exception ex)
            {
                LogUnableToCollect(log, systemTelemetryCollectionCollector, ex);
            }

        return telemetry;
    }

    private void LogUnableToCollect(ILog log, ITelemetryCollector collector, Exception ex)
    {
        // A missing permission is treated as expected and logged at verbose level; any other
        // exception is logged as a warning. The same choice of level applies to both the system
        // log and the task log.
        var level = ex is UserDoesNotHaveAccessException ? Serilog.Events.LogEventLevel.Verbose : Serilog.Events.LogEventLevel.Warning;
        var category = ex is UserDoesNotHaveAccessException ? LogCategory.Verbose : LogCategory.Warning;

        systemLog.Write(level, "Could not collect feature usage telemetry for {TelemetryKey}", collector.TelemetryKey);
        log.WriteFormat(category, "Telemetry Service: Unable to collect telemetry for {0}, failed with Exception -", collector.TelemetryKey);
        log.Write(category, ex);
    }

    private void CacheTelemetry(IReadOnlyDictionary<string, dynamic> telemetry)
    {
        // Serializes with indented formatting and replaces any earlier content of the file.
        fileSystem.OverwriteFile(GetFilePath(), JsonConvert.SerializeObject(telemetry, Newtonsoft.Json.Formatting.Indented));
    }

    private string GetFilePath()
    {
        return Path.Combine(GetTelemetryDirectory(), Filename);
    }

    private string GetTelemetryDirectory()
    {
        var directory = octopusPaths.TelemetryDirectory;
        // The directory is created on demand each time the path is built, so a missing telemetry
        // directory does not stop the write.
        fileSystem.EnsureDirectoryExists(directory);
        return directory;
    }
}
