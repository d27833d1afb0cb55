/*
 * Defines a parameterless request to download the exported trace files, and the reply that carries
 * a file name and a content stream.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Configuration.OpenTelemetry.MessageContracts;

[MessageContract]
public class GetOpenTelemetryTraceFileExportDownloadBffRequest : IRequest<GetOpenTelemetryTraceFileExportDownloadBffRequest, GetOpenTelemetryTraceFileExportDownloadBffResponse>,
                                                                   ISystemScoped
{
}

[MessageContract]
public class GetOpenTelemetryTraceFileExportDownloadBffResponse
{
    /// <summary>
    /// Neither constructor sets this, so every response keeps this default content type unless a
    /// caller assigns another.
    /// </summary>
    [Required]
    public string ContentType { get; set; } = "application/zstd";

    protected GetOpenTelemetryTraceFileExportDownloadBffResponse()
    {
    }

    public GetOpenTelemetryTraceFileExportDownloadBffResponse(string fileName, Stream contentStream)
    {
        FileName = fileName;
        ContentStream = contentStream;
    }

    [Required]
    public string FileName { get; set; }
    
    /// <summary>
    /// Optional and nullable, so a response may carry a file name with no stream.
    /// </summary>
    [Optional]
    public Stream? ContentStream { get; set; }
}
