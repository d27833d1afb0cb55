/*
 * A scheduled job asks a remote upgrade endpoint which releases exist and records, in the stored
 * upgrade-availability singleton, the newest release and the newest one the current license
 * covers. Trigger runs the check and keeps whether it succeeded, and GetNextRunTime reads that
 * flag to choose the delay before the next run. The check loads the singleton and the license in
 * one unit of work and posts a small JSON body to a URI carrying the running version and
 * installation id. It then parses the reply as a JSON array of releases, and reloads and updates
 * the singleton in a second unit of work. Any exception is logged as a warning and reported as
 * failure instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Configuration.UpgradeCheck;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Installation;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Core.Util.WebClient;
using Octopus.Time;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs
{
    internal class CheckForOctopusUpgradesJob : IOnePerClusterJob, IRunnableJob
    {
        private readonly IUpgradeCheckConfiguration octopusConfiguration;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly ILicenseChecker licenseChecker;
        private readonly IRunningCalvaDorSoftwareDetailsForUpgradeChecking runningSoftwareDetails;
        private readonly IWebClient webClient;
        private readonly ILogger logger;
        private readonly IRandomConstant randomConstant;
        private readonly ILicenseFeatureParser[] licenseFeatureParsers;
        private readonly IClock clock;
        /// <summary>
        /// Starts false, so a GetNextRunTime call made before the first Trigger uses the one-day
        /// delay; only Trigger sets it.
        /// </summary>
        private bool lastRunSucceeded;

        public CheckForOctopusUpgradesJob(
            IUpgradeCheckConfiguration octopusConfiguration,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IWebClient webClient,
            ILogger logger,
            ILicenseChecker licenseChecker,
            IRunningCalvaDorSoftwareDetailsForUpgradeChecking runningSoftwareDetails,
            IRandomConstant randomConstant,
            ILicenseFeatureParser[] licenseFeatureParsers,
            IClock clock)
        {
            this.octopusConfiguration = octopusConfiguration;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.licenseChecker = licenseChecker;
            this.runningSoftwareDetails = runningSoftwareDetails;
            this.randomConstant = randomConstant;
            this.licenseFeatureParsers = licenseFeatureParsers;
            this.clock = clock;
            this.webClient = webClient;
            this.logger = logger;
        }

        public DateTimeOffset GetNextRunTime()
        {
            //if the last run succeeded, we will only query the server every 6-ish hours
            //since the server only caches this interval, it would be pointless to query more often
            //however, if the server had a problem, we might query more frequently, and will try again in a day (~24 hours)
            var delay = lastRunSucceeded ? TimeSpan.FromHours(6) : TimeSpan.FromDays(1);
            delay += TimeSpan.FromSeconds(this.randomConstant.Get(-3600, 3600)); //we add a randomish -1 hour to +1 hour based on the Instance ID. Trying to smear requests to the OCL site
            // Example: after a success with a random offset of -1800 seconds the delay is 6 h
            // minus 30 min, so the next run is 5.5 hours after the clock's local time.
            return this.clock.GetLocalTime() + delay;
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            // CheckForUpdates catches its own exceptions, so a failed check, cancellation
            // included, is stored here as false.
            lastRunSucceeded = await CheckForUpdates(cancellationToken);
        }

        async Task<bool> CheckForUpdates(CancellationToken cancellationToken)
        {
            if (!octopusConfiguration.AllowCheckingForUpgrades)
            {
                logger.Verbose("Checking for upgrades is disabled");
                // Disabled checking counts as success, so the job keeps the six-hour cadence and
                // writes nothing.
                return true;
            }

            try
            {
                // Both records are read in one unit of work; the model loaded here only feeds the
                // request URI, because it is loaded again before the update.
                var (model, license) = await this.unitOfWorkExecutor.Execute<IOctopusQueryExecutor, (UpgradeAvailability, License)>(
                    async (queryExecutor, ct) =>
                    {
                        var modelInner = await queryExecutor.ForSystemContext()
                            .LoadAsync<UpgradeAvailability>(UpgradeAvailability.SingletonId, ct);
                        var licenseInner = await queryExecutor.ForSystemContext()
                            .LoadAsync<License>(License.CurrentId, ct);

                        return (modelInner, licenseInner);
                    }, cancellationToken, nameof(CheckForUpdates));

                var uri = BuildRequestUri(model);
                logger.Information("Current version {Version}", this.runningSoftwareDetails.NuGetVersion);
                logger.Information("Checking for upgrades via {UpgradeUri}", uri);

                // The request body is the JSON object with a single "version" key whose value is
                // the string "2".
                var body = JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    { "version", "2" }
                });
                var response = await webClient.UploadString(
                    uri,
                    body,
                    cancellationToken);

                logger.Verbose("Upgrade check response was: {UpgradeCheckResponse}", response);

                var (maximumAvailableVersion, maxCompliantRelease) =
                    CalculateUpgradeOptions(response, license);

                // A separate unit of work reloads the singleton with LoadRequiredAsync and
                // overwrites both version fields; a null release from CalculateUpgradeOptions
                // clears the matching field.
                await this.unitOfWorkExecutor.Execute<IOctopusQueryExecutor>(async (queryExecutor, ct) =>
                {
                    var systemQueryExecutor = queryExecutor.ForSystemContext();
                    model = await systemQueryExecutor.LoadRequiredAsync<UpgradeAvailability>(
                        UpgradeAvailability.SingletonId, ct);

                    model.MaximumAvailableVersion = maximumAvailableVersion?.Version;
                    model.MaximumAvailableVersionCoveredByLicense = maxCompliantRelease?.Version;

                    await systemQueryExecutor.UpdateAsync(model, ct);
                }, cancellationToken, nameof(CheckForUpdates));

                return true;
            }
            catch (Exception e)
            {
                logger.Warning(e, "Failed checking for updates");
                return false;
            }
        }

        (OctopusRelease? maximumAvailableVersion, OctopusRelease? maxCompliantRelease)
            CalculateUpgradeOptions(string upgradesString, License license)
        {
            // Malformed JSON makes this throw, which CheckForUpdates catches and treats as a
            // failed run.
            var allUpgradeReleases = JsonConvert.DeserializeObject<OctopusRelease[]>(upgradesString);

            // Newest release regardless of license; null when the array is empty.
            var maximumAvailableVersion = allUpgradeReleases.OrderByDescending(r => r.Version).FirstOrDefault();

            OctopusRelease? maxCompliantRelease = null;
            // A failed parse leaves the license-covered maximum null and logs the parser's
            // message, yet the check still counts as successful.
            if (!LicenseKey.TryParse(license, out var key, out var message, this.licenseFeatureParsers))
            {
                logger.Warning(
                    "When checking for upgrades, the license key could not be parsed, preventing us from showing the maximum compliant version of Octopus for the license: {LicenseMessage}",
                    message);
            }
            else
            {
                // The license checker filters the full release list; the newest release that
                // remains, if any, is the highest version the license covers.
                maxCompliantRelease = this.licenseChecker
                    .RemoveReleasesNotCompliantWithCurrentLicense(allUpgradeReleases)
                    .OrderByDescending(r => r.Version).FirstOrDefault();
            }

            return (maximumAvailableVersion, maxCompliantRelease);
        }

        Uri BuildRequestUri(UpgradeAvailability model)
        {
            var uriString = new StringBuilder("https://vendor.example/download/upgrade/v3");
            uriString.Append("?");
            // The query carries the running version as currentVersion and the stored installation
            // id as installId.
            uriString.Append("currentVersion").Append("=").Append(this.runningSoftwareDetails.NuGetVersion);
            uriString.Append("&");
            uriString.Append("installId").Append("=")
                .Append(model.InstallationId.ToString() + GetTag());

            return new Uri(uriString.ToString());
        }

        string GetTag()
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Supplies the running application's NuGet version string, which the job logs and sends as
    /// currentVersion.
    /// </summary>
    internal class RunningCalvaDorSoftwareDetailsForUpgradeChecking : IRunningCalvaDorSoftwareDetailsForUpgradeChecking
    {
        public string NuGetVersion => Octopus.Core.Properties.OctopusApplication.NuGetVersion;
    }
}
