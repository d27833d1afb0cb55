/*
 * Registers this installation's newest unexpired publishing signing key with a remote endpoint, at
 * most once. Within a system-scoped unit of work it loads the key and returns true at once if the
 * key already holds a RegistrationId. Otherwise it posts the license serial hash, public key, key
 * id and algorithm, then records the returned id on the key and saves it. Missing keys, a missing
 * license hash and non-success responses are logged and reported as false rather than thrown.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Signing.MessageContracts;
using Octopus.Core.Model.SupportRequests.Rules.WhenASupportRequestIsCreated;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.TinyTypes;
using Serilog;
using Serilog.Context;

namespace Octopus.Core.Features.SupportRequests;

public class SupportLinkRegistration(
    ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider,
    ISupportLinkHttpClientFactory httpClientFactory,
    IInstallationIdProvider installationIdProvider,
    ICachedLicenseChecker cachedLicenseChecker,
    ILogger logger,
    ITaskLogFactory taskLogFactory,
    ITaskLogStack taskLogStack) : ISupportLinkRegistration
{
    public async Task<bool> EnsureRegistered(CancellationToken cancellationToken)
    {
        // Peek needs a current entry on taskLogStack; its correlation id ties these messages to
        // the running task's log.
        var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);
        taskLog.Verbose("Checking SupportLink registration status...");

        // The key lookup, the remote call and the key update all run in one executor call labelled
        // "EnsureRegistered".
        return await systemScopedUnitOfWorkExecutorProvider.GetExecutor().Execute(async (IDocumentStore<SupportLinkPublishingSigningKey, RegisteredSigningKeyId> signingKeyStore, CancellationToken ct) =>
        {
            // Get the newest unexpired signing key
            var signingKey = await signingKeyStore.Query()
                .Where(x => x.Expired == null)
                .OrderByDescending(x => x.Created)
                .FirstOrDefaultAsync(ct);

            // Without a key there is no public key to send, so registration cannot proceed.
            if (signingKey == null)
            {
                taskLog.Error("Registration failed - no signing key available");
                logger.Error("No SupportLink signing key found. Cannot register.");
                return false;
            }

            // A stored RegistrationId means registration is done, so no HTTP call is made on
            // repeat runs.
            if (signingKey.RegistrationId != null)
            {
                taskLog.Verbose("SupportLink already registered");
                logger.Information("SupportLink already registered with ID: {RegistrationId}", signingKey.RegistrationId);
                return true;
            }

            // Perform one-time registration
            taskLog.Verbose("Performing one-time registration with SupportLink...");

            // Null covers a missing license hash and a non-success status; exceptions thrown by
            // the HTTP call are not caught here.
            var registrationId = await CallSupportLinkRegistration(signingKey, ct);
            if (registrationId == null)
            {
                // Registration failed, check DB in case another task succeeded
                var refreshedKey = await signingKeyStore.GetAsync(signingKey.Id, ct);
                // The key is re-read by id because another run may have stored a registration in
                // the meantime; in that case this run counts as a success.
                if (refreshedKey.RegistrationId != null)
                {
                    taskLog.Verbose($"Registration completed by another task: {refreshedKey.RegistrationId}");
                    return true;
                }

                taskLog.Error("SupportLink registration failed");
                return false;
            }

            // Record registration
            signingKey.RecordRegistration(registrationId);
            // Persisting RegistrationId makes later calls take the early return above.
            await signingKeyStore.Update(signingKey, ct);

            taskLog.Verbose("Successfully registered with SupportLink!");
            logger.Information("Successfully registered with SupportLink. Registration ID: {RegistrationId}", registrationId);
            return true;
        }, cancellationToken, "EnsureRegistered");
    }

    private async Task<string?> CallSupportLinkRegistration(SupportLinkPublishingSigningKey signingKey, CancellationToken cancellationToken)
    {
        // With no hash, the method returns null without contacting the server.
        var serialNumberHash = cachedLicenseChecker.CheckCurrentLicense().GetSerialNumberHash();
        if (serialNumberHash == null)
        {
            logger.Error("Failed to retrieve license serial number hash for SupportLink registration.");
            return null;
        }

        var registrationRequest = new SupportLinkRegistrationRequest(
            LicenseSerialHash: serialNumberHash,
            PublicKey: signingKey.PublicKey.Value,
            KeyId: signingKey.Id.Value,
            Alg: signingKey.GetAlgorithm());

        // The client is disposed when the method returns, through the using declaration.
        using var client = httpClientFactory.CreateWithoutAuthorization();
        var installationId = installationIdProvider.GetInstallationId();

        // The path is relative to the client's base address; for example, installation id "abc"
        // posts to api/installation/abc/register. JsonContent.Create uses web serializer defaults,
        // so property names go out camelCased and PublicKey is sent as a base64 string.
        var response = await client.PostAsync($"api/installation/{installationId}/register", JsonContent.Create(registrationRequest), cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            logger.Error("SupportLink registration failed with {StatusCode}:{ReasonPhrase}", response.StatusCode, response.ReasonPhrase);
            return null;
        }

        var registrationResponse = await response.Content.ReadFromJsonAsync<SupportLinkRegistrationResponse>(cancellationToken);
        // The response body must deserialize to an object; its RegistrationId is returned as the
        // new registration.
        var registrationId = registrationResponse!.RegistrationId;
        return registrationId;
    }

    private record SupportLinkRegistrationRequest(string LicenseSerialHash, byte[] PublicKey, string KeyId, string Alg);

    private record SupportLinkRegistrationResponse(string RegistrationId);
}
