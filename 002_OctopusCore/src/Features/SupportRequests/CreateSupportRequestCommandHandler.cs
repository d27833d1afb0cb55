/*
 * Handles a create-support-request command in a fixed order: it validates CC addresses, allocates
 * an id, turns each uploaded file's metadata JSON into a file-reference JSON string, and asks the
 * mediator for a system report when one is requested. It then builds the SupportRequest, stores it
 * and returns its id. Bad CC addresses or bad file metadata throw DomainException before anything
 * is stored. A failed system report does not stop the request: it is saved without a report blob,
 * and the response carries the error text as a warning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.SupportRequests;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.SupportRequests;

namespace Octopus.Core.Features.SupportRequests;

public class CreateSupportRequestCommandHandler(IIdAllocator idAllocator, IDocumentStore<SupportRequest, SupportRequestId> supportRequestStore, IMediator mediator) : IHandleCommand<CreateSupportRequestCommand, CreateSupportRequestResponse>
{
    public async Task<CreateSupportRequestResponse> Handle(CreateSupportRequestCommand command, CancellationToken cancellationToken)
    {
        // Validation runs first, so an invalid address throws before an id is allocated or any
        // other work is done.
        ValidateCcRecipients(command.CcRecipients);

        var supportRequestId = await idAllocator.AllocateIdAsync<SupportRequest, SupportRequestId>(cancellationToken);

        // Null, not an empty list, reaches SupportRequest.Create when no files were uploaded.
        var uploadedFileResults = ProcessUploadedFiles(command.UploadedFileMetadata);

        // Report failures come back as text rather than an exception, so the request is still
        // created and stored.
        var (systemReportBlobId, systemReportError) = await GenerateSystemReportIfRequested(command.IncludeSystemReport, cancellationToken);

        var supportRequest = SupportRequest.Create(
            supportRequestId,
            command.Subject,
            command.Description,
            command.UserName,
            command.UserEmail,
            command.IncludeSystemReport,
            command.CcRecipients,
            systemReportBlobId,
            uploadedFileResults);

        await supportRequestStore.Add(supportRequest, cancellationToken);

        var supportRequestResponse = new CreateSupportRequestResponse(supportRequest.Id);
        // The warning is set only when a report was requested and its generation threw.
        if (systemReportError != null)
        {
            supportRequestResponse.SystemReportWarning = systemReportError;
        }

        return supportRequestResponse;
    }

    private static void ValidateCcRecipients(IList<string> ccRecipients)
    {
        var emailValidator = new EmailAddressAttribute();
        var invalidEmails = ccRecipients.Where(email => !string.IsNullOrWhiteSpace(email) && !emailValidator.IsValid(email)).ToList();
        if (invalidEmails.Count > 0)
        {
            throw new DomainException("One or more CC recipients have invalid email addresses.");
        }
    }

    static List<string>? ProcessUploadedFiles(IList<SupportFileMetadata> uploadedFileMetadata)
    {
        // An empty list maps to null rather than an empty result.
        if (!uploadedFileMetadata.Any())
        {
            return null;
        }

        var results = new List<string>();

        foreach (var metadata in uploadedFileMetadata)
        {
            try
            {
                // Each JsonContent must parse as a JSON object. BlobId and OriginalFileName are
                // required; FileSize and ContentType may be absent.
                var jsonObj = JObject.Parse(metadata.JsonContent!);
                var blobId = jsonObj["BlobId"]?.ToString();
                var originalFileName = jsonObj["OriginalFileName"]?.ToString();
                var fileSize = jsonObj["FileSize"]?.ToString();
                var contentType = jsonObj["ContentType"]?.ToString();

                if (string.IsNullOrEmpty(blobId) || string.IsNullOrEmpty(originalFileName))
                {
                    throw new DomainException("Invalid uploaded file metadata: missing required fields");
                }

                var fileReference = CreateFileReference(blobId, originalFileName, fileSize, contentType);
                results.Add(fileReference.ToString());
            }
            catch (Exception ex)
            {
                // Every failure in the loop, including the missing-field DomainException above and
                // JSON parse errors, is rethrown with the raw JSON and the inner message, so one
                // bad entry fails the whole command.
                throw new DomainException($"Invalid uploaded file metadata format: {metadata.JsonContent}. Error: {ex.Message}");
            }
        }

        return results;
    }

    static JObject CreateFileReference(string blobId, string originalFileName, string? fileSize, string? contentType)
    {
        // For example, {"BlobId":"b1","OriginalFileName":"a.txt"} becomes
        // {"Id":"b1","Name":"a.txt","Properties":{"OriginalFileName":"a.txt","FileSize":"0","ContentType":"application/octet-stream"}},
        // with FileSize kept as a string.
        return new JObject
        {
            ["Id"] = blobId,
            ["Name"] = originalFileName,
            ["Properties"] = new JObject
            {
                ["OriginalFileName"] = originalFileName,
                ["FileSize"] = fileSize ?? "0",
                ["ContentType"] = contentType ?? "application/octet-stream"
            }
        };
    }

    /// <summary>
    /// Returns (null, null) when not requested, (ResultBlobId, null) on success, and (null,
    /// message) when the mediator call throws.
    /// </summary>
    async Task<(BlobId?, string?)> GenerateSystemReportIfRequested(bool includeSystemReport, CancellationToken cancellationToken)
    {
        if (!includeSystemReport)
        {
            return (null, null);
        }

        try
        {
            var systemReportResponse = await mediator.Do(new GenerateSystemReportCommand(), cancellationToken);
            return (systemReportResponse.ResultBlobId, null);
        }
        catch (Exception ex)
        {
            return (null, "Failed to generate system report: " + ex.Message);
        }
    }
}
