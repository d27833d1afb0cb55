/*
 * Writes finished spans to disk as tar archives in which each entry is one Zstandard-compressed
 * chunk of OTLP JSON for a single batch. Each Export reads the shared state provider: Unknown
 * keeps spans in a capped in-memory queue, Enabled flushes that queue and then writes the batch,
 * and Disabled drops the queue. Batches are appended to an in-progress file that is rotated when
 * the output directory changes or the next entry would pass 50 MiB. Rotation renames the old file
 * to .tar, applies retention to the directory and opens a new file. Shutdown and disposal flush or
 * discard the queue and complete the open file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using Octopus.Core.Features.Configuration.OpenTelemetry;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.Core.Infrastructure.OpenTelemetry;
using OpenTelemetry;
using OpenTelemetry.Resources;
using Serilog;
using ExportResult = OpenTelemetry.ExportResult;
using Log = Serilog.Log;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public class OtlpJsonFileExporter : BaseExporter<Activity>
{
    const int MaxBufferedActivityCount = 10_000;

    /// <summary>
    /// First eight hex characters of a new GUID, used in file and entry names to keep this
    /// instance's output apart from others in the same directory.
    /// </summary>
    readonly string uniqueId = Guid.NewGuid().ToString("N")[..8];
    readonly IOpenTelemetryTraceFileExportStateProvider stateProvider;
    readonly Func<Activity, bool>? activityFilter;
    readonly ILogger logger;

    /// <summary>
    /// A file carries the in-progress suffix while open; CompleteCurrentFile swaps it for the
    /// completed one.
    /// </summary>
    const string InProgressExtension = ".tar.inprogress";
    const string CompletedExtension = ".tar";

    /// <summary>
    /// At most one output file is open at a time; null before the first write and after shutdown or
    /// disposal.
    /// </summary>
    FileStream? fileStream;
    string? currentOutputDirectory;
    string? currentFilePath;

    readonly OtlpJsonTraceSerializer.ByteBuffer serialisationBuffer = new();
    /// <summary>
    /// Level-3 compressor with a preloaded dictionary, reused across every batch.
    /// </summary>
    readonly ZstdSharp.Compressor compressor = new(3);
    readonly Queue<Activity> startupBuffer = new();
    Resource? resource;

    public OtlpJsonFileExporter(IOpenTelemetryTraceFileExportStateProvider stateProvider, Func<Activity, bool>? activityFilter = null)
    {
        this.stateProvider = stateProvider;
        this.activityFilter = activityFilter;
        logger = Log.ForContext<OtlpJsonFileExporter>();
        compressor.LoadDictionary(OtlpJsonFileExporterZstdDictionary.Value);
    }

    /// <summary>
    /// Fetched from the parent provider on first write and cached.
    /// </summary>
    Resource Resource => resource ??= ParentProvider.GetResource();

    public override ExportResult Export(in Batch<Activity> batch)
    {
        // Empty batches return before the state is read, so they never trigger a flush or discard
        // of the queue.
        if (batch.Count == 0)
        {
            return ExportResult.Success;
        }
        // There is no default branch: any other state leaves the batch unwritten and still reports
        // Success.
        var state = stateProvider.State;
        try
        {
            switch (state)
            {
                case OpenTelemetryTraceFileExportState.Unknown:
                    BufferBatch(batch);
                    break;
                case OpenTelemetryTraceFileExportState.Enabled enabled:
                    FlushBuffer(enabled.Config);
                    WriteBatchToFile(enabled.Config, batch);
                    break;
                case OpenTelemetryTraceFileExportState.Disabled:
                    DiscardBuffer();
                    break;
            }
            return ExportResult.Success;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to export {Count} spans to file", batch.Count);
            return ExportResult.Failure;
        }
    }

    /// <summary>
    /// The filter is applied at enqueue time. With a cap of 10,000: 9,990 queued plus 30 accepted
    /// gives 10,020, so the 20 oldest are dequeued and logged.
    /// </summary>
    void BufferBatch(in Batch<Activity> batch)
    {
        var bufferedCount = 0;
        foreach (var activity in batch)
        {
            if (activityFilter == null || activityFilter(activity))
            {
                startupBuffer.Enqueue(activity);
                bufferedCount++;
            }
        }

        // Cap the startup buffer to guard against unbounded memory growth while the export state stays unknown.
        // When the cap is exceeded, oldest spans are dropped 
        var droppedCount = 0;
        while (startupBuffer.Count > MaxBufferedActivityCount)
        {
            startupBuffer.Dequeue();
            droppedCount++;
        }

        if (droppedCount > 0)
        {
            logger.Warning("Dropped {Count} oldest buffered span(s) (buffer full)", droppedCount);
        }

        logger.Debug("Buffered {Count} spans ({TotalCount} total)", bufferedCount, startupBuffer.Count);
    }

    void FlushBuffer(OpenTelemetryTraceFileExportConfigValues config)
    {
        if (startupBuffer.Count == 0)
        {
            return;
        }

        // Copies into an array before clearing, because the Batch is built over that array and the
        // queue is reused.
        var spans = startupBuffer.ToArray();
        var count = spans.Length;
        startupBuffer.Clear();

        WriteBatchToFile(config, new(spans, count), filter: false);
        logger.Debug("Flushed {SpanCount} buffered spans to disk", count);
    }

    void DiscardBuffer()
    {
        var count = startupBuffer.Count;
        startupBuffer.Clear();

        if (count > 0)
        {
            logger.Debug("Discarded {Count} buffered spans (export disabled)", count);
        }
    }

    void WriteBatchToFile(OpenTelemetryTraceFileExportConfigValues config, in Batch<Activity> batch, bool filter = true)
    {
        // The batch is compressed fully in memory first, so its length is known for both the
        // rotation check and the tar entry.
        using var compressedBuffer = new MemoryStream();
        // Leaving this block ends the compression stream, so the frame is complete before
        // compressedBuffer is rewound and copied.
        using (var compressionStream = new ZstdSharp.CompressionStream(compressedBuffer, compressor, 0, true, true))
        {
            OtlpJsonTraceSerializer.Serialize(batch, Resource, serialisationBuffer, compressionStream, activityFilter, maxActivitiesPerLine: 1_000);
        }

        var now = DateTimeOffset.UtcNow;
        // Entry names combine the instance id with ticks (100 ns units) since the Unix epoch.
        var entryName = $"{uniqueId}-{(now - DateTime.UnixEpoch).Ticks}.zst";

        var targetStream = EnsureStreamReady(config, compressedBuffer.Length);
        compressedBuffer.Position = 0;
        // leaveOpen keeps the file open for later batches; the TarWriter is never disposed, so
        // entries are appended without end-of-archive blocks.
        var tarWriter = new TarWriter(targetStream, leaveOpen: true);
        tarWriter.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, entryName) { DataStream = compressedBuffer });
        targetStream.Flush();
    }

    Stream EnsureStreamReady(OpenTelemetryTraceFileExportConfigValues config, long incomingBytes)
    {
        // Limit is 52,428,800 bytes of file position plus compressed payload, ignoring tar
        // headers. Example: 50,000,000 + 3,000,000 exceeds it and rotates; a single oversized
        // entry still goes into a fresh file.
        if (fileStream == null || config.OutputDirectoryPath != currentOutputDirectory || fileStream.Position + incomingBytes > 50L * 1024 * 1024)
            return RotateFile(config);
        return fileStream;
    }

    Stream RotateFile(OpenTelemetryTraceFileExportConfigValues config)
    {
        if (fileStream != null)
        {
            fileStream.Flush();
            fileStream.Dispose();
            CompleteCurrentFile();
        }

        // Retention runs on the previous directory when one exists, so switching directories trims
        // the old one; the first rotation uses the configured directory.
        TraceFileRetention.Enforce(
            currentOutputDirectory ?? config.OutputDirectoryPath,
            config.MaxStorageSizeMegabytes,
            config.RetentionDays,
            50L * 1024 * 1024,
            logger);

        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss.fff");
        var fileName = $"traces-{uniqueId}-{timestamp}{InProgressExtension}";
        // Also true on the first rotation, when currentOutputDirectory is still null.
        if (currentOutputDirectory != config.OutputDirectoryPath)
        {
            Directory.CreateDirectory(config.OutputDirectoryPath);
        }
        currentOutputDirectory = config.OutputDirectoryPath;
        currentFilePath = Path.Combine(currentOutputDirectory, fileName);
        // FileShare.Read lets other processes read the file while it is being written;
        // FileMode.Create overwrites a file of the same name.
        fileStream = new FileStream(currentFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        logger.Debug("Created new OpenTelemetry trace file {FilePath}", currentFilePath);
        return fileStream;
    }

    void CompleteCurrentFile()
    {
        if (currentFilePath == null || !File.Exists(currentFilePath))
            return;

        try
        {
            // Strips the in-progress suffix and appends the completed one, e.g.
            // traces-<id>-<timestamp>.tar.inprogress becomes traces-<id>-<timestamp>.tar.
            var completedPath = currentFilePath[..^InProgressExtension.Length] + CompletedExtension;
            File.Move(currentFilePath, completedPath);
            logger.Debug("Completed OpenTelemetry trace file {FilePath}", completedPath);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Failed to rename in-progress trace file {FilePath}", currentFilePath);
        }
        finally
        {
            // Cleared even when the rename fails, leaving that file on disk under its in-progress
            // name.
            currentFilePath = null;
        }
    }

    /// <summary>
    /// Queued spans are written only if export is enabled at shutdown; the timeout is not used, and
    /// it always returns true.
    /// </summary>
    protected override bool OnShutdown(int timeoutMilliseconds)
    {
        if (stateProvider.State is OpenTelemetryTraceFileExportState.Enabled enabled)
        {
            FlushBuffer(enabled.Config);
        }
        else
        {
            DiscardBuffer();
        }

        if (fileStream != null)
        {
            fileStream.Dispose();
            fileStream = null;
            CompleteCurrentFile();
        }

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unlike OnShutdown, disposal always discards queued spans instead of flushing them.
            DiscardBuffer();
            if (fileStream != null)
            {
                fileStream.Dispose();
                fileStream = null;
                CompleteCurrentFile();
            }
            compressor.Dispose();
        }
        base.Dispose(disposing);
    }
}
