/*
 * Makes sure this installation's newest unexpired AI proxy signing key is registered with the
 * remote AI proxy service, and stores the registration id the service returns on that key.
 * EnsureRegistered runs inside a system-scoped unit of work. It loads the key and returns at once
 * when the key already has an id; otherwise CallAIProxyRegistration posts the license serial hash,
 * public key, key id and algorithm to an endpoint specific to this installation. A missing license
 * hash, network errors, timeouts, cancellation and non-success status codes all come back as null
 * rather than exceptions. A null result makes EnsureRegistered re-read the key in case another
 * node registered it meanwhile, and only a non-null id is written back.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Signing;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Signing.MessageContracts;
using Serilog;

#nullable enable
namespace Octopus.Core.Features.AI
{
    public class AIProxyRegistration : IAIProxyRegistration
    {
        readonly ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider;
        readonly IAIProxyHttpClientFactory httpClientFactory;
        readonly IInstallationIdProvider installationIdProvider;
        readonly ICachedLicenseChecker cachedLicenseChecker;
        readonly ILogger logger;

        public AIProxyRegistration(
            ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider,
            IAIProxyHttpClientFactory httpClientFactory,
            IInstallationIdProvider installationIdProvider,
            ICachedLicenseChecker cachedLicenseChecker,
            ILogger logger)
        {
            this.systemScopedUnitOfWorkExecutorProvider = systemScopedUnitOfWorkExecutorProvider;
            this.httpClientFactory = httpClientFactory;
            this.installationIdProvider = installationIdProvider;
            this.cachedLicenseChecker = cachedLicenseChecker;
            this.logger = logger;
        }

        /// <summary>
        /// Returns true when the key ends up registered: already, by this call, or by another task
        /// during this call. Returns false when no unexpired key exists, or when registration
        /// failed and the key is still unregistered. The whole check, call and update sequence runs
        /// in one unit of work from the executor, which also supplies the signing key store.
        /// </summary>
        public async Task<bool> EnsureRegistered(CancellationToken cancellationToken)
        {
            logger.Verbose("Checking AIProxy registration status...");
            return await systemScopedUnitOfWorkExecutorProvider.GetExecutor().Execute<IDocumentStore<AIProxySigningKey, RegisteredSigningKeyId>, bool>(async (signingKeyStore, ct) =>
            {
                // Get the most recent unexpired key
                var signingKey = await signingKeyStore.Query()
                    .Where(x => x.Expired == null)
                    .OrderByDescending(x => x.Created)
                    .FirstOrDefaultAsync(ct);

                // Keys with Expired set are ignored; among several unexpired keys, the one with
                // the latest Created is chosen. When there are none, nothing is sent to the
                // service.
                if (signingKey == null)
                {
                    logger.Error("No AIProxy signing key found. Cannot register.");
                    return false;
                }

                // Check if already registered (race condition test)
                if (signingKey.RegistrationId != null)
                {
                    logger.Information("AIProxy already registered with ID: {RegistrationId}", signingKey.RegistrationId);
                    return true;
                }

                logger.Verbose("Performing one-time registration with AIProxy...");

                var registrationId = await CallAIProxyRegistration(signingKey, ct);

                if (registrationId == null)
                {
                    // Check again to see if another node registered us while we were trying
                    var currentKey = await signingKeyStore.GetAsync(signingKey.Id, ct);
                    // The fresh GetAsync read sees a RegistrationId saved by another node after
                    // this unit of work first loaded the key, so a concurrent success is not
                    // reported as a failure.
                    if (currentKey.RegistrationId != null)
                    {
                        logger.Verbose("Registration completed by another task: {RegistrationId}", currentKey.RegistrationId);
                        return true;
                    }
                    return false;
                }

                // RecordRegistration only changes the loaded entity; the Update call persists the
                // id so later calls take the early return above.
                signingKey.RecordRegistration(registrationId);
                await signingKeyStore.Update(signingKey, ct);
                logger.Information("Successfully registered with AIProxy. Registration ID: {RegistrationId}", registrationId);
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Yields the registration id from the service's JSON body, or null on any handled failure,
        /// which EnsureRegistered treats as not registered.
        /// </summary>
        async Task<string?> CallAIProxyRegistration(AIProxySigningKey signingKey, CancellationToken cancellationToken)
        {
            // A null hash stops the registration before any HTTP request is made.
            var licenseSerialHash = cachedLicenseChecker.CheckCurrentLicense().GetSerialNumberHash();
            if (licenseSerialHash == null)
            {
                logger.Error("Failed to retrieve license serial number hash for AIProxy registration.");
                return null;
            }

            var requestBody = new AIProxyRegistrationRequest(
                licenseSerialHash,
                signingKey.PublicKey.Value,
                signingKey.Id.Value,
                signingKey.GetAlgorithm());
            
            // The client is disposed when this method returns.
            using var client = httpClientFactory.CreateWithoutAuthorization();
            
            var installationId = installationIdProvider.GetInstallationId();
            var registrationEndpoint = $"api/installation/{installationId}/register";
            // fullUrl is only used in log messages; the request posts the relative path, which
            // HttpClient resolves against BaseAddress.
            var fullUrl = new Uri(client.BaseAddress!, registrationEndpoint);
            HttpResponseMessage response;
            try
            {
                // Only HttpRequestException and TaskCanceledException become null here; any other
                // exception propagates out of EnsureRegistered.
                response = await client.PostAsync(registrationEndpoint, JsonContent.Create(requestBody), cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                logger.Error(ex, "AIProxy registration at {URL} failed due to network error", fullUrl);
                return null;
            }
            catch (TaskCanceledException ex)
            {
                // TaskCanceledException can be thrown either due to timeout or cancellation
                if (cancellationToken.IsCancellationRequested)
                {
                    logger.Information("AIProxy registration at {URL} was cancelled", fullUrl);
                }
                else
                {
                    logger.Error(ex, "AIProxy registration at {URL} timed out", fullUrl);
                }
                return null;
            }

            // On a non-success status, the code and reason phrase are logged and null is returned
            // without reading the body.
            if (!response.IsSuccessStatusCode)
            {
                logger.Error("AIProxy registration at {URL} failed with {StatusCode}:{ReasonPhrase}", fullUrl, response.StatusCode, response.ReasonPhrase);
                return null;
            }

            var result = await response.Content.ReadFromJsonAsync<AIProxyRegistrationResponse>(cancellationToken);
            return result!.RegistrationId;
        }

        /// <summary>
        /// JsonContent.Create uses web defaults, so the properties are sent camel-cased and the
        /// byte array is written as a base64 string.
        /// </summary>
        record AIProxyRegistrationRequest(string LicenseSerialHash, byte[] PublicKey, string KeyId, string Alg);

        /// <summary>
        /// ReadFromJsonAsync also uses web defaults, so the JSON registrationId field binds to this
        /// property case-insensitively.
        /// </summary>
        record AIProxyRegistrationResponse(string RegistrationId);
    }
}
#nullable restore
