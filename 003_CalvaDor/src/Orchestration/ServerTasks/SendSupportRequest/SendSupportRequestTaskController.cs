/*
 * Sends one stored support request to SupportLink as a server task. Execute checks SupportLink
 * registration, loads the request named by the task arguments and looks up the newest unexpired,
 * registered signing key. With a key, it has SupportFileUploadHandler upload the system report and
 * then the attached files, passing both calls the same dictionary that is later sent as the
 * payload's AdditionalInfo. Submission looks the key up again, adds a license serial hash and
 * posts JSON to the installation's submit endpoint. Each failed check shown here is logged to the
 * task log and makes Execute return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.SupportRequests;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Signing.MessageContracts;
using Octopus.Core.Model.SupportRequests;
using Octopus.Core.Model.SupportRequests.Rules.WhenASupportRequestIsCreated;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using SupportRequestId = CalvaDor.MessageContracts.Features.SupportRequests.SupportRequestId;
using SupportLinkPublishingSigningKey = Octopus.Core.Model.Signing.SupportLinkPublishingSigningKey;

namespace CalvaDor.Orchestration.ServerTasks.SendSupportRequest
{
    /// <summary>
    /// Registered under the task name "SendSupportRequest" with SendSupportRequestTaskArguments as
    /// its argument type; each instance serves the single request whose ID is in those arguments.
    /// </summary>
    [TaskController("SendSupportRequest", typeof(SendSupportRequestTaskArguments))]
    public class SendSupportRequestTaskController : ITaskController
    {
        readonly SendSupportRequestTaskArguments arguments;
        readonly ITaskLog taskLog;
        readonly ISupportLinkRegistration supportLinkRegistration;
        readonly ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider;
        readonly ISupportLinkHttpClientFactory httpClientFactory;
        readonly IInstallationIdProvider installationIdProvider;
        readonly ICachedLicenseChecker cachedLicenseChecker;

        /// <summary>
        /// Shares the task log, HTTP client factory and installation ID provider with this
        /// controller, so uploads and the final submission log to the same place and address the
        /// same installation.
        /// </summary>
        readonly SupportFileUploadHandler fileUploadHandler;

        public SendSupportRequestTaskController(SendSupportRequestTaskArguments arguments,
                                                ITaskLog taskLog,
                                                ISupportLinkRegistration supportLinkRegistration,
                                                ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider,
                                                ISupportLinkHttpClientFactory httpClientFactory,
                                                IInstallationIdProvider installationIdProvider,
                                                ICachedLicenseChecker cachedLicenseChecker,
                                                TimeProvider timeProvider,
                                                IBlobRepository blobRepository)
        {
            this.arguments = arguments;
            this.taskLog = taskLog;
            this.supportLinkRegistration = supportLinkRegistration;
            this.systemScopedUnitOfWorkExecutorProvider = systemScopedUnitOfWorkExecutorProvider;
            this.httpClientFactory = httpClientFactory;
            this.installationIdProvider = installationIdProvider;
            this.cachedLicenseChecker = cachedLicenseChecker;

            // Built here rather than injected, which is why TimeProvider and IBlobRepository are
            // taken by the constructor but not kept as fields.
            fileUploadHandler = new SupportFileUploadHandler(
                taskLog,
                blobRepository,
                httpClientFactory,
                installationIdProvider,
                timeProvider);
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            taskLog.Info($"Starting support request upload for ID: {arguments.SupportRequestId}");

            // Ensure we're registered with SupportLink
            if (!await supportLinkRegistration.EnsureRegistered(cancellationToken))
            {
                taskLog.Error("Failed to register with SupportLink. Cannot upload support request.");
                return;
            }

            taskLog.Verbose("Loading support request from database...");
            var supportRequest = await LoadSupportRequest(cancellationToken);
            // LoadSupportRequest returns null both for a missing record and for a failed unit of
            // work, so this one check covers both cases.
            if (supportRequest == null)
            {
                taskLog.Error($"Support request {arguments.SupportRequestId} not found in database.");
                return;
            }

            taskLog.Verbose("Loaded support request: " + supportRequest.Subject);

            // Starts empty and is filled only by the two upload steps; if they are skipped,
            // submission still sends it, just empty.
            var additionalInfo = new Dictionary<string, object>();

            // Get signing key for file operations
            var signingKey = await GetSigningKey("file operations", cancellationToken);

            if (signingKey != null)
            {
                // Step 1: Handle system report upload
                await fileUploadHandler.HandleSystemReportUpload(supportRequest, additionalInfo, signingKey, cancellationToken);

                // Step 2: Handle attached files upload
                await fileUploadHandler.HandleAttachedFilesUpload(supportRequest, additionalInfo, signingKey, cancellationToken);
            }
            else
            {
                // A missing key does not stop the task here. Submission is still attempted, but
                // its own key lookup fails the same way unless a key is registered in between.
                taskLog.Warn("No signing key available for file operations. Skipping file uploads.");
            }

            // Step 3: Submit support request to SupportLink
            taskLog.Verbose("Submitting support request to SupportLink...");
            // A false result has already been logged in detail inside SubmitToSupportLink; this
            // adds only the summary line.
            if (!await SubmitToSupportLink(supportRequest, additionalInfo, cancellationToken))
            {
                taskLog.Error("Failed to submit support request to SupportLink.");
                return;
            }

            taskLog.Info("Support request upload completed successfully!");
        }

        /// <summary>
        /// Uses two catch layers. The inner one turns any exception from GetAsync into "not found"
        /// while still inside the unit of work. The outer one catches failures of the executor
        /// itself. Both paths return null instead of throwing.
        /// </summary>
        async Task<SupportRequest?> LoadSupportRequest(CancellationToken cancellationToken)
        {
            try
            {
                return await systemScopedUnitOfWorkExecutorProvider.GetExecutor()
                                                                   .Execute<IDocumentStore<SupportRequest, SupportRequestId>, SupportRequest?>(async (supportRequestStore, ct) =>
                                                                   {
                                                                       taskLog.Verbose($"Querying database for support request: {arguments.SupportRequestId}");
                                                                       try
                                                                       {
                                                                           // Any exception here, not only a missing document,
                                                                           // is reported as "not found".
                                                                           var supportRequest = await supportRequestStore.GetAsync(arguments.SupportRequestId, ct);
                                                                           taskLog.Info($"Successfully loaded support request: '{supportRequest.Subject}'");
                                                                           return supportRequest;
                                                                       }
                                                                       catch (Exception ex)
                                                                       {
                                                                           taskLog.Error($"Support request {arguments.SupportRequestId} not found in database: {ex.Message}");
                                                                           return null;
                                                                       }
                                                                   }, cancellationToken, "LoadSupportRequest");
            }
            catch (Exception ex)
            {
                taskLog.Error("Failed to load support request: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the key, the license hash and a success status code are all
        /// present; every other path logs and returns false.
        /// </summary>
        async Task<bool> SubmitToSupportLink(SupportRequest supportRequest, Dictionary<string, object> additionalInfo, CancellationToken cancellationToken)
        {
            try
            {
                var signingKey = await GetSigningKey("SupportLink authentication", cancellationToken);
                if (signingKey == null)
                {
                    return false;
                }

                taskLog.Verbose("Building SupportLink payload...");
                // A null serial-number hash blocks submission, because the payload is sent only
                // with a license hash.
                var licenseInfo = cachedLicenseChecker.CheckCurrentLicense();
                var licenseHash = licenseInfo.GetSerialNumberHash();

                if (licenseHash == null)
                {
                    taskLog.Error("Failed to retrieve license information for SupportLink submission.");
                    return false;
                }

                var submissionPayload = new
                {
                    Subject = supportRequest.Subject,
                    Description = supportRequest.Description,
                    UserName = supportRequest.UserName,
                    UserEmail = supportRequest.UserEmail,
                    CcRecipients = supportRequest.CcRecipients?.Select(email => new { v = email }).ToArray(),
                    LicenseHash = licenseHash,
                    AdditionalInfo = additionalInfo
                };

                taskLog.Verbose("Submitting to SupportLink API...");
                // A new client is built for each submission from the signing key and the
                // requester's email and is disposed when the method returns.
                using var client = httpClientFactory.Create(signingKey, supportRequest.UserEmail);
                var installationId = installationIdProvider.GetInstallationId();
                // The path is relative and embeds the installation ID, so the request goes to
                // whatever base address the factory gives the client.
                var submitResponse = await client.PostAsync(
                    $"api/installation/{installationId}/submit-support-request",
                    JsonContent.Create(submissionPayload),
                    cancellationToken);

                // On a non-success status, only the status code and reason phrase are logged; the
                // response body is not read.
                if (!submitResponse.IsSuccessStatusCode)
                {
                    taskLog.Error($"SupportLink submission failed: {submitResponse.StatusCode} - {submitResponse.ReasonPhrase}");
                    return false;
                }

                // If the body deserializes to null, the log shows an empty ID, but the call still
                // counts as a success.
                var submitResult = await submitResponse.Content.ReadFromJsonAsync<SupportLinkSubmissionResponse>(cancellationToken: cancellationToken);
                taskLog.Info("Successfully submitted support request to SupportLink (ID: " + submitResult?.RequestId + ")");
                return true;
            }
            catch (Exception ex)
            {
                // Catches every exception, including cancellation, and turns it into a false
                // result, so callers never see a thrown error from this method.
                taskLog.Error("Failed to submit to SupportLink: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The operation string is used only in log messages; every caller gets the same key for
        /// the same store state.
        /// </summary>
        async Task<SupportLinkPublishingSigningKey?> GetSigningKey(string operation, CancellationToken cancellationToken)
        {
            taskLog.Verbose($"Loading signing key for {operation}...");
            var signingKey = await systemScopedUnitOfWorkExecutorProvider.GetExecutor()
                                                                         .Execute<IDocumentStore<SupportLinkPublishingSigningKey, RegisteredSigningKeyId>, SupportLinkPublishingSigningKey?>(async (signingKeyStore, ct) =>
                                                                         {
                                                                             // Keeps keys that are not marked expired and have a
                                                                             // registration ID, then takes the most recently
                                                                             // created one. If none qualify, the result is null.
                                                                             var newestSupportLinkKey = await signingKeyStore.Query()
                                                                                                                             .Where(x => x.Expired == null && x.RegistrationId != null)
                                                                                                                             .OrderByDescending(x => x.Created)
                                                                                                                             .FirstOrDefaultAsync(ct);

                                                                             return newestSupportLinkKey;
                                                                         }, cancellationToken, "GetSigningKey");
            // Logs the error here, so callers only need to check for null.
            if (signingKey == null)
            {
                taskLog.Error($"No registered signing key found for {operation}.");
                return null;
            }

            taskLog.Verbose($"Using signing key: {signingKey.Id} (Registration: {signingKey.RegistrationId})");
            return signingKey;
        }
    }
}
