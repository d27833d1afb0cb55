/*
 * Fetches dynamic extension settings from a remote endpoint and turns them into a
 * DynamicExtensionsSettings object with no null arrays. The public method checks a configuration
 * switch first, then calls GetDataFromOctofront. That method builds a query URL from the
 * installation id, a license serial number hash and the server version, then downloads,
 * deserializes and validates JSON. Every failure along that path ends as null, which the public
 * method turns into empty settings, so fetch failures reach callers as empty settings rather than
 * exceptions.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Serialization;
using Octopus.Core.Http;

namespace Octopus.Core.DynamicExtensions
{
    public class DynamicExtensionsService : IDynamicExtensionsService
    {
        const string DynamicExtensionsEndpoint = "/api/dynamic-extensions";

        readonly IOctopusHttpClientFactory httpClientFactory;
        readonly IDynamicExtensionsChecksConfigurationStore dynamicExtensionsChecksConfigurationStore;
        readonly ICachedLicenseChecker cachedLicenseChecker;
        readonly IInstallationIdProvider installationIdProvider;
        readonly JsonSerialization jsonSerialization;
        readonly Serilog.ILogger logger;

        public DynamicExtensionsService(
            IOctopusHttpClientFactory httpClientFactory,
            IDynamicExtensionsChecksConfigurationStore dynamicExtensionsChecksConfigurationStore,
            ICachedLicenseChecker cachedLicenseChecker,
            IInstallationIdProvider installationIdProvider,
            JsonSerialization jsonSerialization,
            Serilog.ILogger logger)
        {
            this.httpClientFactory = httpClientFactory;
            this.dynamicExtensionsChecksConfigurationStore = dynamicExtensionsChecksConfigurationStore;
            this.cachedLicenseChecker = cachedLicenseChecker;
            this.installationIdProvider = installationIdProvider;
            this.jsonSerialization = jsonSerialization;
            this.logger = logger;
        }

        public async Task<DynamicExtensionsSettings> GetDynamicExtensionsSettingsFromOctofront(CancellationToken cancellationToken)
        {
            // When checks are disabled, no request is made at all.
            if (!dynamicExtensionsChecksConfigurationStore.GetIsEnabled())
            {
                return new();
            }

            var data = await GetDataFromOctofront(cancellationToken);

            if (data == null)
            {
                return new();
            }

            // The remote JsFiles list becomes Scripts. Each array passes through EmptyIfNull, so a
            // field missing from the JSON yields an empty array.
            return new DynamicExtensionsSettings
            {
                Features = EmptyIfNull(data.Features),
                Scripts = EmptyIfNull(data.JsFiles),
                ConnectDomains = EmptyIfNull(data.ConnectDomains),
                ImageDomains = EmptyIfNull(data.ImageDomains),
                ScriptDomains = EmptyIfNull(data.ScriptDomains)
            };
        }

        async Task<DynamicExtensionsResource?> GetDataFromOctofront(CancellationToken cancellationToken)
        {
            try
            {
                var installationId = installationIdProvider.GetInstallationId();
                var serialNumberHash = GetUriSafeSerialNumberHash();
                // Each query value is escaped separately. For example, a null license hash reaches
                // this point as an empty string, which gives serialHash= with no value.
                var uri = new Uri(new StringBuilder($"{dynamicExtensionsChecksConfigurationStore.GetConfigurationBaseUrl()}{DynamicExtensionsEndpoint}?installId={Uri.EscapeDataString(installationId.ToString())}&serialHash={Uri.EscapeDataString(serialNumberHash)}&serverVersion={Uri.EscapeDataString(Properties.OctopusApplication.InformationalVersion)}").ToString());
                // A client is created and disposed on each call, and the response is also disposed
                // once the method leaves this block.
                using var httpClient = httpClientFactory.CreateClient();
                using var response = await httpClient.GetAsync(uri, cancellationToken);
                // A non-success status skips everything below and falls through to return null
                // without logging.
                if (response.IsSuccessStatusCode)
                {
                    var jsonString = await response.Content.ReadAsStringAsync(cancellationToken);
                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<DynamicExtensionsResource>(jsonString, jsonSerialization.GetApiSerializerSettings());

                    if (settings == null)
                    {
                        logger.Verbose("DynamicExtensionsResource deserialized as null");
                        return null;
                    }

                    // Valid JSON can still be rejected here, because the validator from
                    // DynamicExtensionsResource decides. A failure is logged only at Verbose
                    // level.
                    var validator = DynamicExtensionsResource.CreateValidator();
                    var results = await validator.ValidateAsync(settings, cancellationToken);
                    if (!results.IsValid)
                    {
                        logger.Verbose("Data validation failed: {ValidationResult}", results);
                        return null;
                    }

                    return settings;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation through the token, is logged as an error
                // and swallowed, so the method returns null.
                logger.Error(ex, "Error calling octopus.com to get dynamic extension metadata.");
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string when the license has no serial number hash.
        /// </summary>
        string GetUriSafeSerialNumberHash() => Uri.EscapeDataString(cachedLicenseChecker.CheckCurrentLicense().GetSerialNumberHash() ?? string.Empty);

        internal static T[] EmptyIfNull<T>(T[] values) => values ?? Array.Empty<T>();
    }
}
