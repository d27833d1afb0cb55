/*
 * Defines a request with no fields, answered by a response that must carry the id of a stored
 * blob.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Telemetry.MessageContracts;

[MessageContract]
public class GetTelemetryDownloadRequest : IRequest<GetTelemetryDownloadRequest, GetTelemetryDownloadResponse>, ISystemScoped
{
}

[MessageContract]
public class GetTelemetryDownloadResponse
{
    /// <summary>
    /// This constructor is protected, so outside code cannot build a response without a blob id and
    /// must use the public constructor.
    /// </summary>
    protected GetTelemetryDownloadResponse() { }
    
    public GetTelemetryDownloadResponse(BlobId resultBlobId)
    {
        ResultBlobId = resultBlobId;
    }
    
    [Required]
    public BlobId ResultBlobId { get; set; }
}
