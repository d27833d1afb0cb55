/*
 * Reports the total size and oldest timestamp of exported trace archive files in the telemetry
 * output directory. Handle first checks permissions unless the no-permissions toggle is on, then
 * lists .tar and .tar.inprogress files on a thread-pool task. It passes each file through
 * TryGetMetadata, which drops files with no parseable name timestamp and files that fail to read.
 * It then sums the sizes and keeps the earliest timestamp. A missing directory or a failed
 * enumeration yields zero bytes and no timestamp.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration.OpenTelemetry;
using Octopus.Core.Features.Telemetry.TraceFileExport.MessageContracts;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Model.Server;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Telemetry.TraceFileExport;

public class GetOpenTelemetryTraceFilesMetadataBffRequestHandler : IHandleRequest<GetOpenTelemetryTraceFilesMetadataBffRequest, GetOpenTelemetryTraceFilesMetadataBffResponse>
{
    readonly IAccessChecker<SystemReport> accessChecker;
    readonly IOctopusPaths octopusPaths;
    readonly OpenTelemetryTraceFileExportNoPermissionsRequiredFeatureToggle noPermissionsRequiredFeatureToggle;
    readonly ILogger logger;

    public GetOpenTelemetryTraceFilesMetadataBffRequestHandler(ILogger logger, IAccessChecker<SystemReport> accessChecker, IOctopusPaths octopusPaths, OpenTelemetryTraceFileExportNoPermissionsRequiredFeatureToggle noPermissionsRequiredFeatureToggle)
    {
        this.accessChecker = accessChecker;
        this.octopusPaths = octopusPaths;
        this.noPermissionsRequiredFeatureToggle = noPermissionsRequiredFeatureToggle;
        this.logger = logger;
    }

    public async Task<GetOpenTelemetryTraceFilesMetadataBffResponse> Handle(GetOpenTelemetryTraceFilesMetadataBffRequest request, CancellationToken cancellationToken)
    {
        // The permission assertion runs only while the toggle is off, and it runs before any
        // file-system access.
        if (!noPermissionsRequiredFeatureToggle.IsEnabled)
            accessChecker.AssertCanViewDocumentTypeInAnyPartition<SystemReport>();

        var outputDirectoryPath = OpenTelemetryTraceFileExportOutputDirectory.GetFromTelemetryDirectory(octopusPaths.TelemetryDirectory);

        var outputDirectory = new DirectoryInfo(outputDirectoryPath);
        // A missing directory is answered the same way as an empty one: zero bytes and no
        // timestamp.
        if (!outputDirectory.Exists)
            return new GetOpenTelemetryTraceFilesMetadataBffResponse(0, null);

        FileMetadata[] fileMetadata;
        try
        {
            // The "*.tar*" glob is broad, so the Where keeps only names ending exactly in .tar or
            // .tar.inprogress, ignoring case. Task.Run keeps the blocking file-system calls off
            // the caller's thread. The token only stops the work if it is already cancelled before
            // the task starts.
            fileMetadata = await Task.Run(
                () => outputDirectory
                    .EnumerateFiles("*.tar*")
                    .Where(info =>
                        info.Name.EndsWith(".tar", StringComparison.OrdinalIgnoreCase) ||
                        info.Name.EndsWith(".tar.inprogress", StringComparison.OrdinalIgnoreCase))
                    .Select(TryGetMetadata)
                    .WhereNotNull()
                    .ToArray(),
                cancellationToken);
        }
        catch (Exception e)
        {
            // Every exception from the enumeration, including cancellation, is logged and turned
            // into the empty response, so no I/O failure reaches the caller.
            logger.Warning(e, "Failed to iterate over OpenTelemetry trace files");
            return new GetOpenTelemetryTraceFilesMetadataBffResponse(0, null);
        }

        var totalSizeInBytes = 0L;
        // MaxValue is a sentinel. If the array is empty it survives the loop and becomes a null
        // timestamp. For example, files of 100 and 250 bytes with name timestamps of day 3 and day
        // 1 give 350 bytes and the day 1 timestamp.
        var oldestTimestamp = DateTime.MaxValue;
        foreach (var (sizeInBytes, creationTimeUtc) in fileMetadata)
        {
            totalSizeInBytes += sizeInBytes;
            if (creationTimeUtc < oldestTimestamp)
                oldestTimestamp = creationTimeUtc;
        }

        // The implicit DateTime-to-DateTimeOffset conversion uses the value's Kind: a UTC kind
        // gets a zero offset, while Local or Unspecified gets the local offset.
        DateTimeOffset? oldestFileTimestamp = oldestTimestamp == DateTime.MaxValue
            ? null
            : (DateTimeOffset?)oldestTimestamp;

        return new GetOpenTelemetryTraceFilesMetadataBffResponse(totalSizeInBytes, oldestFileTimestamp);
    }

    /// <summary>
    /// The timestamp comes from the file name through the retention parser, not from file-system
    /// dates. A name the parser rejects, or any exception, returns null, so one bad file drops out
    /// instead of failing the whole listing.
    /// </summary>
    static FileMetadata? TryGetMetadata(FileInfo fileInfo)
    {
        try
        {
            var timestamp = TraceFileRetention.ParseTimestampFromFileName(fileInfo.Name);
            if (timestamp is null)
                return null;

            var sizeInBytes = fileInfo.Length;

            // An in-progress file may report 0 bytes through its file info while it is still being written,
            // so open it to read its current length.
            if (fileInfo.Name.EndsWith(".inprogress") && sizeInBytes == 0)
            {
                try
                {
                    // FileShare.ReadWrite lets this read-only open coexist with a writer that
                    // still holds the file. The stream is disposed as soon as Length is read.
                    using var fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.Asynchronous);
                    sizeInBytes = fileStream.Length;
                }
                catch
                {
                    // If a file is either locked by another process or maybe only has handles with FILE_SHARE_DELETE,
                    // then opening it may fail, so we just continue on with the length we know about
                }
            }

            return new FileMetadata(sizeInBytes, timestamp.Value);
        }
        catch (Exception)
        {
            // Ignore this file if we can't read it, let's just go on to the next
            return null;
        }
    }

    /// <summary>
    /// SizeInBytes can stay zero for an in-progress file whose reopen failed.
    /// </summary>
    readonly record struct FileMetadata(long SizeInBytes, DateTime CreationTimeUtc);
}
