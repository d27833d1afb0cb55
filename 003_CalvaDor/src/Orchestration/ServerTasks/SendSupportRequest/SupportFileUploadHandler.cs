/*
 * Sends a support request's stored files to SupportLink and records the outcomes in a
 * caller-supplied additionalInfo dictionary. There are two kinds of file: a pre-generated system
 * report zip and attached files described by JSON metadata. Every upload follows the same two
 * steps. First a GET to SupportLink, through a client built from the signing key and user email,
 * returns an upload URL. Then a PUT sends the blob stream to that URL with Azure Blob Storage
 * headers. Failures at any step are logged and become null results instead of exceptions, so a
 * request can complete with some files missing. Attached files are parsed first and then uploaded
 * concurrently, and failures from both stages are merged into one reported list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using Octopus.Core.Model;
using Octopus.Core.Model.SupportRequests;
using Octopus.Core.Model.SupportRequests.Rules.WhenASupportRequestIsCreated;
using Octopus.Core.Model.Signing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Features.Licensing;
using SupportLinkPublishingSigningKey = Octopus.Core.Model.Signing.SupportLinkPublishingSigningKey;

namespace CalvaDor.Orchestration.ServerTasks.SendSupportRequest
{
    /// <summary>
    /// Handles file uploads for support requests including both system reports and attached files.
    /// </summary>
    public class SupportFileUploadHandler
    {
        readonly ITaskLog taskLog;
        readonly IBlobRepository blobRepository;
        readonly ISupportLinkHttpClientFactory httpClientFactory;
        readonly IInstallationIdProvider installationIdProvider;
        /// <summary>
        /// The injected clock supplies both the system report file name timestamp and the x-ms-date
        /// header.
        /// </summary>
        readonly TimeProvider timeProvider;

        /// <summary>
        /// The timestamp is formatted with hyphens between year, month, day, hour, minute and
        /// second, so the generated name contains no colons or spaces.
        /// </summary>
        const string SystemReportFileNameFormat = "system-report-{0:yyyy-MM-dd-HH-mm-ss}.zip";
        const string SystemReportContentType = "application/zip";

        public SupportFileUploadHandler(
            ITaskLog taskLog,
            IBlobRepository blobRepository,
            ISupportLinkHttpClientFactory httpClientFactory,
            IInstallationIdProvider installationIdProvider,
            TimeProvider timeProvider)
        {
            this.taskLog = taskLog;
            this.blobRepository = blobRepository;
            this.httpClientFactory = httpClientFactory;
            this.installationIdProvider = installationIdProvider;
            this.timeProvider = timeProvider;
        }

        /// <summary>
        /// Handles uploading system report if requested.
        /// </summary>
        /// <param name="supportRequest">The support request.</param>
        /// <param name="additionalInfo">Additional info dictionary to update.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task HandleSystemReportUpload(SupportRequest supportRequest, Dictionary<string, object> additionalInfo, SupportLinkPublishingSigningKey signingKey, CancellationToken cancellationToken)
        {
            // There are three cases. With a blob id the report is uploaded. If it was requested
            // but has no blob id, a failure reason is recorded. If it was not requested, the
            // dictionary is left untouched.
            if (supportRequest.IncludeSystemReport && supportRequest.SystemReportBlobId != null)
            {
                taskLog.Verbose("Uploading pre-generated system report...");
                var systemReportUploadResult = await UploadSystemReport(supportRequest, signingKey, cancellationToken);

                if (systemReportUploadResult != null)
                {
                    taskLog.Info("System report uploaded successfully");
                    // The file name recorded is the generated timestamped name returned by the
                    // upload, not a name stored on the request.
                    additionalInfo["systemReportIncluded"] = true;
                    additionalInfo["systemReportFileName"] = systemReportUploadResult.FileName;
                }
                else
                {
                    taskLog.Warn("Failed to upload system report, continuing without it.");
                    additionalInfo["systemReportIncluded"] = false;
                    additionalInfo["systemReportFailureReason"] = "System report upload failed";
                }
            }
            else if (supportRequest.IncludeSystemReport)
            {
                taskLog.Warn("System report was requested but no pre-generated report found, continuing without it.");
                additionalInfo["systemReportIncluded"] = false;
                additionalInfo["systemReportFailureReason"] = "System report generation failed during request creation";
            }
        }

        /// <summary>
        /// Returns null for every failure, whether the blob id is missing, the blob cannot be read,
        /// or the upload fails. The outer catch covers exceptions thrown while formatting or
        /// uploading.
        /// </summary>
        async Task<SupportLinkUploadFileInfo?> UploadSystemReport(SupportRequest supportRequest, SupportLinkPublishingSigningKey signingKey, CancellationToken cancellationToken)
        {
            try
            {
                // We should always have a blob ID by now since system reports are generated during request creation
                if (supportRequest.SystemReportBlobId == null)
                {
                    taskLog.Error("No system report blob ID found in support request.");
                    return null;
                }

                taskLog.Verbose($"Using pre-generated system report with blob ID: {supportRequest.SystemReportBlobId}");

                Stream zipStream;
                try
                {
                    // A missing blob (FileNotFoundException) is reported apart from other
                    // retrieval errors, and either way the method returns null without trying the
                    // upload.
                    zipStream = await blobRepository.Get(supportRequest.SystemReportBlobId, cancellationToken);
                }
                catch (FileNotFoundException)
                {
                    taskLog.Error($"System report blob not found: {supportRequest.SystemReportBlobId}. The system report may have been deleted or corrupted.");
                    return null;
                }
                catch (Exception blobEx)
                {
                    taskLog.Error($"Failed to retrieve system report blob {supportRequest.SystemReportBlobId}: {blobEx.Message}");
                    return null;
                }

                // await using disposes the blob stream once the upload returns or throws.
                await using (zipStream)
                {
                    // The name uses the current time at upload, not the time the report was
                    // generated.
                    var fileName = string.Format(SystemReportFileNameFormat, timeProvider.GetUtcNow());

                    return await UploadFileToSupportLink(zipStream, fileName, SystemReportContentType, supportRequest.UserEmail, "system report", signingKey, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                taskLog.Error("Failed to upload system report: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Handles uploading of attached files.
        /// </summary>
        public async Task HandleAttachedFilesUpload(SupportRequest supportRequest, Dictionary<string, object> additionalInfo, SupportLinkPublishingSigningKey signingKey, CancellationToken cancellationToken)
        {
            // A null or empty attachment list returns early and writes nothing into
            // additionalInfo.
            if (supportRequest.AttachedFiles == null || !supportRequest.AttachedFiles.Any())
            {
                taskLog.Verbose("No attached files to upload.");
                return;
            }

            taskLog.Verbose($"Found {supportRequest.AttachedFiles.Count} attached files to upload.");

            var (filesToUpload, parseFailedFiles) = ParseAttachedFiles(supportRequest.AttachedFiles);

            if (filesToUpload.Count == 0)
            {
                taskLog.Warn("No valid files to upload after parsing metadata.");
                SetFailedUploadAdditionalInfo(additionalInfo, parseFailedFiles);
                return;
            }

            // Upload all files in parallel
            var (uploadedFiles, uploadFailedFiles) = await UploadFilesInParallel(filesToUpload, supportRequest.UserEmail, signingKey, cancellationToken);

            // Combine all failed files (parsing + upload failures)
            var failedFiles = parseFailedFiles.Concat(uploadFailedFiles).ToList();

            // Example: three references, one unparseable and one whose upload fails. uploadedFiles
            // holds one name, failedFiles is ["<unknown>", that name], and the summary reads "1 of
            // 3 files uploaded (2 failed)".
            PopulateAdditionalInfo(additionalInfo, uploadedFiles, failedFiles, supportRequest.AttachedFiles.Count);
            // The denominator is the original attachment count, which includes entries that failed
            // to parse.
            taskLog.Info($"Uploaded {uploadedFiles.Count} of {supportRequest.AttachedFiles.Count} attached files successfully.");
        }

        (List<(SupportFileData, string)> FilesToUpload, List<string> FailedFiles) ParseAttachedFiles(IEnumerable<string> attachedFiles)
        {
            var successfulParses = new List<(SupportFileData, string)>();
            var failedParses = new List<string>();

            foreach (var attachedFileReference in attachedFiles)
            {
                try
                {
                    var fileMetadata = ParseSupportFileMetadata(attachedFileReference);
                    if (fileMetadata?.Properties != null)
                        successfulParses.Add((fileMetadata, fileMetadata.Properties.OriginalFileName));
                    else
                    {
                        taskLog.Warn($"Failed to parse metadata for attached file: {attachedFileReference}");
                        // The original file name is unknown when parsing fails, so a placeholder
                        // goes into the failure list. Failures from this branch and from the catch
                        // are counted but cannot be told apart by name.
                        failedParses.Add("<unknown>");
                    }
                }
                catch (Exception ex)
                {
                    taskLog.Error($"Error parsing attached file {attachedFileReference}: {ex.Message}");
                    failedParses.Add("<error>");
                }
            }

            return (successfulParses, failedParses);
        }

        /// <summary>
        /// Starts every upload at once with no limit on concurrency. Each task catches its own
        /// exceptions and yields (name, success), so a single failing upload does not fault
        /// Task.WhenAll.
        /// </summary>
        async Task<(List<string> UploadedFiles, List<string> FailedFiles)> UploadFilesInParallel(
            List<(SupportFileData FileMetadata, string OriginalFileName)> filesToUpload,
            string userEmail,
            SupportLinkPublishingSigningKey signingKey,
            CancellationToken cancellationToken)
        {
            taskLog.Verbose($"Starting upload of {filesToUpload.Count} files...");

            // Select is lazy. The tasks start when Task.WhenAll enumerates the sequence, not here.
            var uploadTasks = filesToUpload.Select(async file =>
            {
                try
                {
                    taskLog.Verbose($"Uploading attached file: {file.OriginalFileName}");
                    var uploadedFileInfo = await UploadAttachedFile(file.FileMetadata, userEmail, signingKey, cancellationToken);

                    if (uploadedFileInfo != null)
                    {
                        taskLog.Info($"Successfully uploaded attached file: {file.OriginalFileName}");
                        return (file.OriginalFileName, success: true);
                    }

                    taskLog.Warn($"Failed to upload attached file: {file.OriginalFileName}");
                    return (file.OriginalFileName, success: false);
                }
                catch (Exception ex)
                {
                    taskLog.Error($"Error uploading attached file {file.OriginalFileName}: {ex.Message}");
                    return (file.OriginalFileName, success: false);
                }
            });

            // Task.WhenAll returns results in the same order as filesToUpload, so both result
            // lists keep the input order.
            var uploadResults = await Task.WhenAll(uploadTasks);

            // Item1 is the original file name. Two attachments with the same name appear twice in
            // the list.
            var uploadedFiles = uploadResults.Where(r => r.success).Select(r => r.Item1).ToList();
            var failedFiles = uploadResults.Where(r => !r.success).Select(r => r.Item1).ToList();

            return (uploadedFiles, failedFiles);
        }

        /// <summary>
        /// Writes only when there are failures; with an empty list the dictionary is not changed.
        /// </summary>
        static void SetFailedUploadAdditionalInfo(Dictionary<string, object> additionalInfo, List<string> failedFiles)
        {
            if (failedFiles.Any())
            {
                additionalInfo["attachedFiles"] = $"File upload failed ({failedFiles.Count} files)";
                additionalInfo["attachedFilesFailedToUpload"] = failedFiles;
            }
        }

        /// <summary>
        /// Three outcomes are written: all uploaded, mixed, or all failed, and the last two also
        /// log a warning. For example, 2 uploaded and 1 failed out of 3 gives "2 of 3 files
        /// uploaded (1 failed)". The case with nothing on either side writes nothing. The caller
        /// cannot reach it, because it passes at least one file here.
        /// </summary>
        void PopulateAdditionalInfo(Dictionary<string, object> additionalInfo, List<string> uploadedFiles, List<string> failedFiles, int totalFileCount)
        {
            var hasSuccessfulUploads = uploadedFiles.Any();
            var hasFailedUploads = failedFiles.Any();

            if (hasSuccessfulUploads && !hasFailedUploads)
            {
                additionalInfo["attachedFiles"] = $"{uploadedFiles.Count} files uploaded successfully";
                additionalInfo["attachedFilesUploaded"] = uploadedFiles;
            }
            else if (hasSuccessfulUploads && hasFailedUploads)
            {
                additionalInfo["attachedFiles"] = $"{uploadedFiles.Count} of {totalFileCount} files uploaded ({failedFiles.Count} failed)";
                additionalInfo["attachedFilesUploaded"] = uploadedFiles;
                additionalInfo["attachedFilesFailedToUpload"] = failedFiles;
                taskLog.Warn($"Failed to upload {failedFiles.Count} attached files.");
            }
            else if (hasFailedUploads)
            {
                additionalInfo["attachedFiles"] = $"File upload failed ({failedFiles.Count} files)";
                additionalInfo["attachedFilesFailedToUpload"] = failedFiles;
                taskLog.Warn($"Failed to upload {failedFiles.Count} attached files.");
            }
        }

        /// <summary>
        /// The checks run in order: the JSON must not deserialize to null (for example the literal
        /// "null"), Id must not be blank, Properties must be present, and OriginalFileName must not
        /// be blank. Malformed JSON throws and is also turned into null.
        /// </summary>
        SupportFileData? ParseSupportFileMetadata(string attachedFileReference)
        {
            try
            {
                taskLog.Verbose("Parsing support file metadata: " + attachedFileReference);
                // Newtonsoft.Json throws on syntactically invalid input, and the catch below turns
                // that into a logged null.
                var fileMetadata = JsonConvert.DeserializeObject<SupportFileData>(attachedFileReference);

                if (fileMetadata == null)
                {
                    taskLog.Error("Support file metadata deserialized to null from: " + attachedFileReference);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(fileMetadata.Id))
                {
                    taskLog.Error("Support file metadata contains empty Id. Metadata: " + attachedFileReference);
                    return null;
                }

                if (fileMetadata.Properties == null)
                {
                    taskLog.Error("Support file metadata contains null Properties. Metadata: " + attachedFileReference);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(fileMetadata.Properties.OriginalFileName))
                {
                    taskLog.Error("Support file metadata contains empty OriginalFileName. Metadata: " + attachedFileReference);
                    return null;
                }

                taskLog.Verbose($"Successfully parsed metadata for file: {fileMetadata.Properties.OriginalFileName} (BlobId: {fileMetadata.Id})");
                return fileMetadata;
            }
            catch (Exception ex)
            {
                taskLog.Error("Failed to parse support file metadata from '" + attachedFileReference + "': " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Loads the blob named by the metadata Id and uploads it under its original file name. It
        /// returns null on any failure, including a blank Id or missing Properties.
        /// </summary>
        async Task<SupportLinkUploadFileInfo?> UploadAttachedFile(SupportFileData fileMetadata, string userEmail, SupportLinkPublishingSigningKey signingKey, CancellationToken cancellationToken)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fileMetadata.Id))
                {
                    taskLog.Error($"Attached file '{fileMetadata.Properties?.OriginalFileName}' has empty or null blob ID.");
                    return null;
                }

                // The metadata Id is used directly as the blob repository key.
                var blobId = new BlobId(fileMetadata.Id);

                Stream fileStream;
                try
                {
                    fileStream = await blobRepository.Get(blobId, cancellationToken);
                }
                catch (FileNotFoundException)
                {
                    taskLog.Error($"Attached file blob not found: {blobId}. The file may have been deleted or corrupted.");
                    return null;
                }
                catch (Exception blobEx)
                {
                    taskLog.Error($"Failed to retrieve attached file blob {blobId}: {blobEx.Message}");
                    return null;
                }

                await using (fileStream)
                {
                    var properties = fileMetadata.Properties;
                    if (properties == null)
                    {
                        taskLog.Error($"Attached file properties unexpectedly null for blob {blobId}");
                        return null;
                    }
                    var fileName = properties.OriginalFileName;
                    // Falls back to a generic binary content type when the metadata gives none.
                    var contentType = properties.ContentType ?? "application/octet-stream";

                    // The description string is used only in log messages inside the upload.
                    return await UploadFileToSupportLink(fileStream, fileName, contentType, userEmail, $"attached file '{fileName}'", signingKey, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                taskLog.Error($"Failed to upload attached file {fileMetadata.Properties?.OriginalFileName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Common method to handle uploading a file to SupportLink.
        /// </summary>
        async Task<SupportLinkUploadFileInfo?> UploadFileToSupportLink(Stream fileStream, string fileName, string contentType, string userEmail, string fileDescription, SupportLinkPublishingSigningKey signingKey, CancellationToken cancellationToken)
        {
            // The two network calls are ordered. The GET to SupportLink must succeed and yield an
            // upload URL before the PUT can be made. A non-success status, a null body, or any
            // exception ends the method with null.
            try
            {
                taskLog.Verbose($"Requesting file upload URL from SupportLink for {fileDescription}...");

                // A fresh client is created for each upload from the signing key and user email,
                // and it is disposed when the method exits.
                using var httpClient = httpClientFactory.Create(signingKey, userEmail);

                var installationId = installationIdProvider.GetInstallationId();
                // Escaping keeps the file name a single path segment. For example, "my log.txt"
                // becomes "my%20log.txt", and a "/" becomes "%2F".
                var escapedFileName = Uri.EscapeDataString(fileName);
                // The URI is relative, so it depends on the client from the factory having a base
                // address. Without one, HttpClient throws, and the catch below returns null.
                var startUploadResponse = await httpClient.GetAsync($"api/installation/{installationId}/start-upload/{escapedFileName}", cancellationToken);

                if (!startUploadResponse.IsSuccessStatusCode)
                {
                    taskLog.Error($"Failed to get file upload URL for {fileDescription}: ({startUploadResponse.StatusCode}) {startUploadResponse.ReasonPhrase}");
                    return null;
                }

                var uploadInfo = await startUploadResponse.Content.ReadFromJsonAsync<SupportLinkStartUploadResponse>(cancellationToken);
                if (uploadInfo == null)
                {
                    taskLog.Error($"Failed to parse file upload response from SupportLink for {fileDescription}.");
                    return null;
                }

                taskLog.Verbose($"Uploading {fileDescription} to Azure...");

                // The PUT uses a separate plain client, so headers set by the SupportLink client
                // factory are not sent to the upload URL.
                using var azureClient = CreateAzureUploadClient();
                // Setting Position, and reading Length below, both need a seekable stream. A
                // non-seekable blob stream throws here and the catch returns null.
                fileStream.Position = 0; // Reset stream position

                using var fileContent = new StreamContent(fileStream);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                // Content-Length is set explicitly from the stream length, so the PUT is sent with
                // a known size.
                fileContent.Headers.ContentLength = fileStream.Length;

                var uploadResponse = await azureClient.PutAsync(uploadInfo.FileUploadUrl, fileContent, cancellationToken);

                if (!uploadResponse.IsSuccessStatusCode)
                {
                    taskLog.Error($"Failed to upload {fileDescription}: ({uploadResponse.StatusCode}) {uploadResponse.ReasonPhrase}");
                    return null;
                }

                taskLog.Verbose($"{fileDescription} uploaded successfully to Azure.");
                // The result pairs SupportLink's file id and upload URL with the file name that
                // was actually used.
                return new SupportLinkUploadFileInfo(uploadInfo.SupportFileId, uploadInfo.FileUploadUrl, fileName);
            }
            catch (Exception ex)
            {
                taskLog.Error($"Failed to upload {fileDescription}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds a new client for each upload with the Azure Blob Storage headers a Put Blob
        /// request needs. x-ms-date is fixed when the client is created and uses the RFC 1123 ("R")
        /// format.
        /// </summary>
        HttpClient CreateAzureUploadClient()
        {
            var client = new HttpClient();
            // Pins the storage service API version that the request headers are interpreted
            // against.
            client.DefaultRequestHeaders.Add("x-ms-version", "2025-05-05");
            client.DefaultRequestHeaders.Add("x-ms-blob-type", "BlockBlob");
            client.DefaultRequestHeaders.Add("x-ms-date", $"{timeProvider.GetUtcNow():R}");
            return client;
        }
    }
}
