/*
 * Periodically asks a remote upgrade service which releases exist, then stores the newest version
 * overall and the newest version the current license allows. The scheduler calls GetNextRunTime
 * and Trigger. Trigger runs CheckForUpdates and stores its outcome in lastRunSucceeded, which
 * GetNextRunTime reads to choose a six-hour or a one-day delay. CheckForUpdates loads the stored
 * UpgradeAvailability and License through IDataService, posts to a URI built from the installation
 * id and the current version, and passes the JSON reply to CalculateUpgradeOptions before writing
 * both versions back. The nested DataService does the loading and saving, each in its own unit of
 * work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Configuration.UpgradeCheck;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Installation;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Util;
using Octopus.Core.Util.WebClient;
using Octopus.Time;
using Octopus.Versioning;
using Serilog;
using IRunnableJob = Octopus.Core.Features.ScheduledJobs.Scheduling.IRunnableJob;
using Constants = Octopus.Core.Features.ScheduledJobs.Scheduling.Constants;

namespace Octopus.Core.Features.ScheduledJobs.Jobs
{
    class CheckForOctopusUpgradesJob : IOnePerClusterJob, IRunnableJob
    {
        readonly IUpgradeCheckConfiguration octopusConfiguration;
        readonly IDataService dataService;
        readonly ILicenseChecker licenseChecker;
        readonly IWebClient webClient;
        readonly ILogger logger;
        readonly IRandomConstant randomConstant;
        readonly ILicenseFeatureParser[] licenseFeatureParsers;
        readonly IClock clock;
        /// <summary>
        /// Only Trigger writes this and only GetNextRunTime reads it. It starts false, so before
        /// the first run the scheduler uses the longer one-day delay.
        /// </summary>
        bool lastRunSucceeded;

        public CheckForOctopusUpgradesJob(
            IUpgradeCheckConfiguration octopusConfiguration,
            IDataService dataService,
            ILicenseChecker licenseChecker,
            IWebClient webClient,
            ILogger logger,
            IRandomConstant randomConstant,
            ILicenseFeatureParser[] licenseFeatureParsers,
            IClock clock)
        {
            this.octopusConfiguration = octopusConfiguration;
            this.dataService = dataService;
            this.licenseChecker = licenseChecker;
            this.webClient = webClient;
            this.logger = logger;
            this.randomConstant = randomConstant;
            this.licenseFeatureParsers = licenseFeatureParsers;
            this.clock = clock;
        }

        public DateTimeOffset GetNextRunTime()
        {
            // A successful or disabled check waits six hours and any failure waits a day. Example:
            // after a success, if the random part below is -1200 seconds, the next run is 5 hours
            // 40 minutes from now.
            var delay = lastRunSucceeded ? TimeSpan.FromHours(6) : TimeSpan.FromDays(1);
            // The jitter is a whole number of seconds between minus and plus
            // Constants.OneHourInSeconds, added to the base delay.
            delay += TimeSpan.FromSeconds(randomConstant.Get(-Constants.OneHourInSeconds, Constants.OneHourInSeconds));

            // The delay is added to the clock's local time rather than to UTC.
            return clock.GetLocalTime() + delay;
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            // An exception thrown inside the try block of CheckForUpdates comes back as false, so
            // a failed check still leads to the one-day delay.
            lastRunSucceeded = await CheckForUpdates(cancellationToken);
        }

        async Task<bool> CheckForUpdates(CancellationToken cancellationToken)
        {
            // When checks are turned off this returns true, so the job keeps the six-hour cadence
            // and only re-reads the setting without contacting the service.
            if (!octopusConfiguration.AllowCheckingForUpgrades)
            {
                logger.Verbose("Checking for upgrades is disabled");
                return true;
            }

            try
            {
                var (model, license) = await dataService.GetUpgradeAvailabilityAndLicense(cancellationToken);
                // A missing record of either kind ends the run as a failure, without contacting
                // the service or changing the stored versions.
                if (model == null)
                {
                    logger.Warning("Cannot check for upgrades; could not load UpgradeAvailability from database");
                    return false;
                }

                if (license == null)
                {
                    logger.Warning("Cannot check for upgrades; could not load License from database");
                    return false;
                }

                var requestUri = BuildRequestUri(model);

                logger.Information("Current version {Version}", dataService.NuGetVersion);
                logger.Information("Checking for upgrades via {UpgradeUri}", requestUri);

                // The request body is the JSON object {"version":"2"}.
                Dictionary<string, dynamic> requestData = new() { { "version", "2" } };
                var requestDataString = JsonConvert.SerializeObject(requestData);
                // The raw reply must be a JSON array of releases for CalculateUpgradeOptions to
                // read.
                var upgradesString = await webClient.UploadString(requestUri, requestDataString, cancellationToken);
                logger.Verbose("Upgrade check response was: {UpgradeCheckResponse}", upgradesString);

                var (maximumAvailableRelease, latestReleaseCompliantWithCurrentLicenseKey) = CalculateUpgradeOptions(upgradesString, license);

                // A null release is stored as a null version, so a reply that deserializes to null
                // clears both stored versions and the run still counts as a success.
                await dataService.UpdateUpgradeAvailability(maximumAvailableRelease?.Version,
                    latestReleaseCompliantWithCurrentLicenseKey?.Version, cancellationToken);

                return true;
            }
            catch (Exception ex)
            {
                // Every exception lands here, whether it comes from the web call, deserialization
                // or the database. It is logged as a warning and reported as a failure.
                logger.Warning(ex, "Failed checking for updates");
                return false;
            }
        }

        (OctopusRelease? maximumAvailableVersion, OctopusRelease? maximumAvailableVersionCompliantWithCurrentLicenseKey) CalculateUpgradeOptions(string upgradesString, License license)
        {
            // Returns the highest release overall and the highest release the current license
            // allows. Both are null when the reply deserializes to null.
            var availableReleases = JsonConvert.DeserializeObject<OctopusRelease[]>(upgradesString);
            if (availableReleases == null)
            {
                logger.Warning("Could not deserialize {UpgradesString} into OctopusRelease[]", upgradesString);
                return (null, null);
            }

            // This is the highest release by IVersion ordering, or null for an empty array. It is
            // computed without regard to the license.
            var absoluteMaximumAvailableVersion = availableReleases.OrderByDescending(r => r.Version).FirstOrDefault();

            OctopusRelease? maximumAvailableVersion = null;

            // The compliant release is only computed when the license parses. Otherwise the second
            // value stays null while the first is still returned.
            if (!LicenseKey.TryParse(license, out var key, out var licenseMessage, licenseFeatureParsers))
            {
                logger.Warning(
                    "When checking for upgrades, the license key could not be parsed, preventing us from showing the maximum compliant version of Octopus for the license: {LicenseMessage}",
                    licenseMessage);
            }
            else
            {
                // The license checker filters the releases, and the highest remaining version
                // becomes the compliant one, or null if none remains.
                maximumAvailableVersion = licenseChecker.RemoveReleasesNotCompliantWithCurrentLicense(availableReleases)
                    .OrderByDescending(r => r.Version)
                    .FirstOrDefault();
            }

            return (absoluteMaximumAvailableVersion, maximumAvailableVersion);
        }

        Uri BuildRequestUri(UpgradeAvailability model)
        {
            // The query is built by hand. For a running version of 1.2.3 it starts
            // ?currentVersion=1.2.3&installId= followed by the installation id.
            var url = new StringBuilder("https://vendor.example/download/upgrade/v3");

            url.Append("?");
            url.Append("currentVersion").Append("=").Append(dataService.NuGetVersion);
            url.Append("&");
            // GetTag's result is appended directly to the installation id text.
            url.Append("installId").Append("=").Append(model.InstallationId.ToString() + GetTag());

            return new Uri(url.ToString());
        }

        static string GetTag()
        {
            return string.Empty;
        }

        /// <summary>
        /// Puts database access and the running version behind an interface, so the job can be
        /// given another implementation.
        /// </summary>
        public interface IDataService
        {
            /// <summary>
            /// Either element of the tuple may be null. The job treats a null in either one as a
            /// failed run.
            /// </summary>
            Task<(UpgradeAvailability, License)> GetUpgradeAvailabilityAndLicense(CancellationToken cancellationToken);
            Task UpdateUpgradeAvailability(IVersion? maximumAvailableVersion, IVersion? maximumAvailableVersionCoveredByLicense, CancellationToken cancellationToken);
            string NuGetVersion { get; }
        }

        /// <summary>
        /// Each method runs inside its own unit of work, so the load and the later update happen in
        /// separate units, with the web call between them.
        /// </summary>
        public class DataService : IDataService
        {
            readonly IUnitOfWorkExecutor unitOfWorkExecutor;

            public DataService(IUnitOfWorkExecutor unitOfWorkExecutor)
            {
                this.unitOfWorkExecutor = unitOfWorkExecutor;
            }

            public async Task<(UpgradeAvailability, License)> GetUpgradeAvailabilityAndLicense(CancellationToken cancellationToken)
            {
                return await unitOfWorkExecutor.Execute<IQueryExecutorProvider, (UpgradeAvailability, License)>(
                        async (provider, ct) =>
                        {
                            var queryExecutor = await provider.GetAsync(ct);
                            // Both records are loaded by fixed ids: the single UpgradeAvailability
                            // record and the current License.
                            var aModel = await queryExecutor.LoadAsync<UpgradeAvailability>(UpgradeAvailability.SingletonId, ct);
                            var license = await queryExecutor.LoadAsync<License>(License.CurrentId, ct);
                            return (aModel, license);
                        }, cancellationToken, "GetUpgradeAvailabilityAndLicense");
            }

            public async Task UpdateUpgradeAvailability(IVersion? maximumAvailableVersion, IVersion? maximumAvailableVersionCoveredByLicense, CancellationToken cancellationToken)
            {
                await unitOfWorkExecutor.Execute<IQueryExecutorProvider>(
                    async (provider, ct) =>
                    {
                        var queryExecutor = await provider.GetAsync(ct);
                        // The record is reloaded rather than reusing the one read earlier, and
                        // only its two version fields change before Update.
                        var model = await queryExecutor.LoadRequiredAsync<UpgradeAvailability>(UpgradeAvailability.SingletonId, ct);
                        model.MaximumAvailableVersion = maximumAvailableVersion;
                        model.MaximumAvailableVersionCoveredByLicense = maximumAvailableVersionCoveredByLicense;
                        queryExecutor.Update(model);
                    }, cancellationToken, "UpdateUpgradeAvailability");
            }

            // Make the version testable
            public string NuGetVersion => Properties.OctopusApplication.NuGetVersion;
        }
    }
}
