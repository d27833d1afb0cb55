/*
 * Decides whether performance telemetry is sent and builds the addresses used for it. ShouldSend
 * needs a non-blank license serial hash and a true SendTelemetry answer from CheckWithOctofront,
 * which downloads and deserializes a ShouldSendPerformanceTelemetryResponse from the base address
 * with the current version as a query parameter. GetBaseUri is shared with
 * PerformanceTelemetryService, which appends the day to it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Properties;
using Octopus.Core.Util.WebClient;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Telemetry.Performance
{
    public class PerformanceTelemetryServiceDefinition : ITelemetryServiceDefinition
    {
        private readonly IWebClient webClient;

        public PerformanceTelemetryServiceDefinition(ILicenseChecker licenseChecker, IWebClient webClient)
        {
            this.webClient = webClient;
            SerialNumberHash = licenseChecker.CheckCurrentLicense().GetSerialNumberHash();
        }

        public async ValueTask<bool> ShouldSend(CancellationToken cancellationToken)
        {
            // Checked before any request because GetBaseUri would throw on a blank hash.
            if (string.IsNullOrWhiteSpace(SerialNumberHash)) return false;
            var octofrontResponse = await CheckWithOctofront(webClient, SerialNumberHash, cancellationToken);
            if (!octofrontResponse.SendTelemetry) return false;
            return true;
        }

        public Type ServiceType => typeof(PerformanceTelemetryService);
        public string Name => "Performance";
        public string SerialNumberHash { get; }

        internal static async Task<ShouldSendPerformanceTelemetryResponse> CheckWithOctofront(IWebClient webClient, string serialNumberHash, CancellationToken cancellationToken)
        {
            // Escaped because the version text is placed into a query parameter.
            var version = Uri.EscapeDataString(OctopusApplication.NuGetVersion);
            var destinationUri = new Uri(GetBaseUri(serialNumberHash) + "?currentVersion=" + version);
            // A null deserialization result, such as a body of just null, becomes a JsonException
            // rather than a null response.
            return JsonConvert.DeserializeObject<ShouldSendPerformanceTelemetryResponse>(await webClient.DownloadString(destinationUri, cancellationToken)) ?? throw new JsonException("Could not deserialize ShouldSendPerformanceTelemetryResponse");
        }

        internal static string GetBaseUri(string signature)
        {
            if (string.IsNullOrWhiteSpace(signature))
                throw new ArgumentException("signature must be present to generate a valid destination address");
            return "https://telemetry-service.example/api/telemetry/" + signature;
        }
    }

    public class ShouldSendPerformanceTelemetryResponse
    {
        public bool SendTelemetry { get; set; }
        /// <summary>
        /// Starts empty, so a response that omits the field still yields a usable list.
        /// </summary>
        public List<string> CategoriesToIgnore { get; set; } = new();
    }
}
