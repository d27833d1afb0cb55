/*
 * Builds a downloadable zip of telemetry, one JSON entry per registered telemetry service
 * definition. The caller first passes a view check for telemetry files. Then a new blob is created
 * and its stream becomes the zip's output. For each definition, the factory creates a service,
 * which is asked for its telemetry using the Serilog logger adapted to a system log. The result is
 * serialized with Newtonsoft.Json. The response returns only the blob id, not the content.
 */
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.MessageContracts;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using Octopus.Core.Model.Telemetry;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Infrastructure.Logging;
using Serilog;

namespace Octopus.Core.Features.Telemetry;

public class GetTelemetryDownloadRequestHandler: IHandleRequest<GetTelemetryDownloadRequest, GetTelemetryDownloadResponse>
{
    private readonly IAccessChecker<TelemetryFileDocument> accessChecker;
    private readonly IEnumerable<ITelemetryServiceDefinition> telemetryServiceDefinitions;
    private readonly IBlobRepository blobRepository;
    private readonly ITelemetryServiceFactory telemetryServiceFactory;
    private readonly ILogger logger;

    public GetTelemetryDownloadRequestHandler(
        IAccessChecker<TelemetryFileDocument> accessChecker,
        IEnumerable<ITelemetryServiceDefinition> telemetryServiceDefinitions,
        ILogger logger,
        IBlobRepository blobRepository,
        ITelemetryServiceFactory telemetryServiceFactory
    )
    {
        this.accessChecker = accessChecker;
        this.telemetryServiceDefinitions = telemetryServiceDefinitions;
        this.logger = logger;
        this.blobRepository = blobRepository;
        this.telemetryServiceFactory = telemetryServiceFactory;
    }
    
    public async Task<GetTelemetryDownloadResponse> Handle(GetTelemetryDownloadRequest request, CancellationToken cancellationToken)
    {
        // This check runs before the blob is created, so if it throws, no blob is made.
        accessChecker.AssertCanView(new TelemetryFileDocument());
        var (outputStream, id) = await blobRepository.Create(cancellationToken);

        // The stream is disposed only after WriteZip returns. By then the archive inside it has
        // been disposed and its central directory written, so the zip is complete before the
        // stream closes.
        await using (outputStream)
        {
            await WriteZip(outputStream, cancellationToken);
        }
        
        return new GetTelemetryDownloadResponse(id);
    }

    async Task WriteZip(Stream outputStream, CancellationToken cancellationToken)
    {
        // This archive must be disposed before the output stream. Disposing it writes the zip's
        // central directory, and without that the file would not open as a zip.
        using var archive = new ZipArchive(outputStream, ZipArchiveMode.Create);
        
        // If no definitions are registered, the loop does nothing and the blob holds an empty zip
        // archive.
        foreach(var definition in telemetryServiceDefinitions)
        {
            var telemetry = await telemetryServiceFactory.CreateService(definition)
                .GetTelemetry(logger.AsISystemLog(), cancellationToken);

            var json = JsonConvert.SerializeObject(telemetry);
            
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            // Entries are named from the definition's Name, so a definition named "Usage" becomes
            // "Usage.json".
            var entryStream = await archive.CreateEntry($"{definition.Name}.json").OpenAsync(cancellationToken);
            await using (entryStream)
            {
                await stream.CopyToAsync(entryStream, cancellationToken);
            }
        }
    }
}
