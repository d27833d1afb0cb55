/*
 * Reads completed daily telemetry from IPerformanceTelemetry and either returns it as a dictionary
 * keyed by date or uploads it. SendTelemetry first fetches preferences through CheckWithOctofront,
 * then for each day builds resources with the hashed node name and installation id, posts each to
 * a per-day address, and deletes that day's file after its uploads. The license serial hash is
 * read once in the constructor and reused by every send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Util.WebClient;
using Octopus.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Telemetry.Performance
{
    public class PerformanceTelemetryService : ITelemetryService
    {
        private readonly IPerformanceTelemetry performanceTelemetry;
        private readonly IOctopusClusterService octopusClusterService;
        private readonly IInstallationIdProvider installationIdProvider;
        private readonly IWebClient webClient;
        /// <summary>
        /// Computed once at construction; SendTelemetry relies on it being present, because
        /// GetBaseUri throws an ArgumentException when it is blank.
        /// </summary>
        private readonly string? serialNumberHash;

        public PerformanceTelemetryService(IPerformanceTelemetry performanceTelemetry,
                                           IOctopusClusterService octopusClusterService,
                                           IInstallationIdProvider installationIdProvider,
                                           IWebClient webClient,
                                           ICachedLicenseChecker cachedLicenseChecker)
        {
            this.performanceTelemetry = performanceTelemetry;
            this.octopusClusterService = octopusClusterService;
            this.installationIdProvider = installationIdProvider;
            this.webClient = webClient;
            serialNumberHash = cachedLicenseChecker.CheckCurrentLicense().GetSerialNumberHash();
        }

        public async Task<Dictionary<string, object>> GetTelemetry(ILog log, CancellationToken cancellationToken)
        {
            // No asynchronous work happens here; awaiting an already completed task only satisfies
            // the async signature.
            await Task.CompletedTask;
            // Keys are each completed day's LocalDate.ToString() text, values are that day's
            // aggregated telemetry.
            return performanceTelemetry.GetCompletedTelemetry().ToDictionary(x => x.Item1.ToString(), x => (object)x.Item2);
        }

        public async Task SendTelemetry(ILog log, CancellationToken cancellationToken)
        {
            var octofrontPreferences = await PerformanceTelemetryServiceDefinition
                                           .CheckWithOctofront(webClient, serialNumberHash!, cancellationToken);

            log.Info("Collecting");

            var telemetries = performanceTelemetry.GetCompletedTelemetry();
            if (telemetries.Count == 0)
            {
                log.Info("No telemetry data to send");
                return;
            }

            var node = await octopusClusterService.GetCurrentNode(cancellationToken);
            // Only a hash of the node name is sent; when no current node is found the literal text
            // unknown is hashed instead.
            var nodeNameHash = HashCalculator.Hash(node?.Name ?? "unknown");
            foreach (var (date, telemetry) in telemetries)
            {
                // CategoriesToIgnore from the preference check is handed to Create, which may
                // return several resources for a single day; each one is posted separately below.
                var resources = AggregatedPerformanceTelemetryResource.Create(
                    serialNumberHash!, nodeNameHash, installationIdProvider.GetInstallationId(), telemetry, octofrontPreferences.CategoriesToIgnore);
                foreach (var resource in resources)
                {
                    // The address is the base address plus the ISO-formatted day, e.g. a day of 3
                    // March 2024 appends /2024-03-03.
                    var destinationUri = new
                        Uri(PerformanceTelemetryServiceDefinition.GetBaseUri(serialNumberHash!) + "/" + NodaTime.Text.LocalDatePattern.Iso.Format(date));
                    var json = JsonConvert.SerializeObject(resource);
                    log.Info("Sending telemetry for " + NodaTime.Text.LocalDatePattern.Iso.Format(date) + " and server version " + resource.ServerInfo.Version);
                    log.Verbose($"Payload to {destinationUri}\r\n {json}");
                    await webClient.UploadString(destinationUri, json, cancellationToken);
                }

                // Reached only after every upload for the day returns; if an upload throws, the
                // loop exits, the file stays, and the next GetCompletedTelemetry call finds the
                // same day again.
                performanceTelemetry.DeleteTelemetry(date);
            }
        }

        public void CleanUp()
        {
            performanceTelemetry.Cleanup();
        }
    }
}
