/*
 * Gathers snapshot telemetry from every registered contributor, tags each instance with
 * installation, license and version attributes, and posts the batch as camel-cased JSON over HTTP.
 * On the scheduled path, SendTelemetry calls Send, which uses BuildBatch to await the contributors
 * one after another and skips an empty batch. SendBatch then checks the send setting before
 * creating a client. BuildCompatibilityDetectionBatch builds a batch from a single
 * process-execution event instead and leaves sending to its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;
using Octopus.Core.Properties;
using Octopus.Diagnostics;
using Octopus.Core.Http;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry
{
    public class SnapshotTelemetryService : ITelemetryService
    {
        /// <summary>
        /// Sent as the X-Forwarded-For value on the scheduled path, which has no forwarded address
        /// of its own.
        /// </summary>
        public readonly IPAddress NonLocationSpecificIpAddress = IPAddress.Parse("0.0.0.0");
        readonly ICachedLicenseChecker cachedLicenseChecker;
        readonly IInstallationIdProvider installationIdProvider;
        readonly IEnumerable<ISnapshotTelemetryContributor> snapshotTelemetryContributors;
        readonly IClock clock;
        readonly IOctopusHttpClientFactory octopusHttpClientFactory;
        readonly ISnapshotTelemetryConfiguration snapshotTelemetryConfiguration;
        readonly ILogger logger;

        public SnapshotTelemetryService(ICachedLicenseChecker cachedLicenseChecker,
            IInstallationIdProvider installationIdProvider,
            IEnumerable<ISnapshotTelemetryContributor> snapshotTelemetryContributors,
            IClock clock,
            IOctopusHttpClientFactory octopusHttpClientFactory, ISnapshotTelemetryConfiguration snapshotTelemetryConfiguration, ILogger logger)
        {
            this.cachedLicenseChecker = cachedLicenseChecker;
            this.installationIdProvider = installationIdProvider;
            this.snapshotTelemetryContributors = snapshotTelemetryContributors;
            this.clock = clock;
            this.octopusHttpClientFactory = octopusHttpClientFactory;
            this.snapshotTelemetryConfiguration = snapshotTelemetryConfiguration;
            this.logger = logger;
        }

        public async Task<SnapshotTelemetryBatch> BuildBatch(CancellationToken cancellationToken)
        {
            // The batch time is read once, before any contributor runs.
            var batch = new SnapshotTelemetryBatch(clock.GetUtcTime().ToUnixTimeMilliseconds());

            // Contributors run one after another; an exception from any of them propagates and no
            // batch is returned.
            foreach (var contributor in snapshotTelemetryContributors)
            {
                var i = await contributor.Contribute(cancellationToken);
                // Each contributed instance goes through AddIdentifyingProperties via Apply before
                // joining the batch.
                batch.AddEvents(i.Apply(AddIdentifyingProperties));
            }

            return batch;
        }

        public SnapshotTelemetryBatch BuildCompatibilityDetectionBatch(IProcessExecutionTelemetryEvent e, CancellationToken cancellationToken)
        {
            var batch = new SnapshotTelemetryBatch(clock.GetUtcTime().ToUnixTimeMilliseconds());

            logger.Information("Creating snapshot telemetry batch from EEPS compatibility evaluation events");
            var instances = e.Contribute();
            batch.AddEvents(instances.Apply(AddIdentifyingProperties));

            return batch;
        }

        async Task Send(CancellationToken cancellationToken)
        {
            var batch = await BuildBatch(cancellationToken);

            //don't send an empty payload - there should always be something to send
            if (batch.Events.Any())
            {
                await SendBatch(batch, cancellationToken, NonLocationSpecificIpAddress);
            }
        }

        public async Task SendBatch(SnapshotTelemetryBatch eventBatch, CancellationToken cancellationToken, IPAddress forwardedForIpAddress)
        {
            //Product and Environment can no longer have this check as for this implementation they are set at the end of the enqueue chain
            if (!snapshotTelemetryConfiguration.SendSnaphotTelemetry)
            {
                logger.Debug("Not sending snapshot telemetry because it's configured not to send or we're in local development");
                // A little telling in the logs may be helfpul
                return;
            }

            // A client is created only after the setting check, so a disabled installation makes
            // no HTTP call.
            var httpClient = octopusHttpClientFactory.CreateClient();

            //pass across the calvador's public IP address so that the telemetry service knows where to put data
            httpClient.DefaultRequestHeaders.Add("X-Forwarded-For", forwardedForIpAddress.ToString());

            // The whole batch is serialized, so its Version, UploadTimeEpoch and Events appear as
            // version, uploadTimeEpoch and events. Each instance's object Data is written in
            // whatever shape its runtime type takes.
            var jsonContent = new StringContent(
                JsonConvert.SerializeObject(eventBatch,
                    new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() }),
                Encoding.UTF8,
                "application/json");

            var response = await httpClient.PostAsync("https://telemetry.vendor.example/api/StoreTelemetry", jsonContent, cancellationToken);
            // A non-success status code throws HttpRequestException here, which reaches the caller
            // of SendBatch or SendTelemetry.
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Runs once per instance, so the license check and the installation id lookup repeat for
        /// every instance. Because WithAttribute overwrites, these five values replace any
        /// same-named attributes a contributor set.
        /// </summary>
        void AddIdentifyingProperties(SnapshotTelemetryInstance instance)
        {
            var licenseResult = cachedLicenseChecker.CheckCurrentLicense();
            var hashedLicenseSerialNumber = licenseResult.GetSerialNumberHash();
            LicenseKey.HostEnvironment environment = licenseResult.EffectiveLicenseKey.Hosting;

            instance.WithAttribute("InstallationID", installationIdProvider.GetInstallationId().ToString());
            // The G format gives the enum member's name, or the numeric value when the value
            // matches no named member.
            instance.WithAttribute("HostEnvironment", environment.ToString("G"));
            instance.WithAttribute("LicenseHash", hashedLicenseSerialNumber);
            instance.WithAttribute("Product", "BraleLor");
            instance.WithAttribute("Version", OctopusApplication.VersionString);
        }

        /// <summary>
        /// This service adds nothing to the dictionary-based telemetry and returns an empty
        /// dictionary; its data goes out through SendTelemetry instead.
        /// </summary>
        public async Task<Dictionary<string, object>> GetTelemetry(ILog log, CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // don't need to use async here, but method signature is contained in interface
            return new Dictionary<string, object>();
        }

        public async Task SendTelemetry(ILog log, CancellationToken cancellationToken)
        {
            await Send(cancellationToken);
        }

        public void CleanUp() { }
    }
}
