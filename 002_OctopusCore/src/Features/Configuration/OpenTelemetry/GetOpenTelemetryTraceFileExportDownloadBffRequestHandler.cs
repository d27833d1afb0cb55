/*
 * Streams every trace tar file in the telemetry export directory to a downloader as one
 * zstd-compressed file. Handle checks the permission unless a toggle waives it, makes sure the
 * directory exists, and picks the .tar and .tar.inprogress files. GetTraceFileStreams then opens
 * each file lazily and yields its entry data streams, cutting a file short at a truncated or
 * unreadable header. RecompressionStream pulls those streams one at a time as the caller reads,
 * decompresses each with a shared dictionary-loaded decompressor, and recompresses them into a
 * single output staged in a MemoryStream. With no matching files, the response carries a null
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration.OpenTelemetry.MessageContracts;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.Core.Model.Server;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;
using Serilog;
using ZstdSharp;

namespace Octopus.Core.Features.Configuration.OpenTelemetry
{
    public class GetOpenTelemetryTraceFileExportDownloadBffRequestHandler :
        IHandleRequest<
            GetOpenTelemetryTraceFileExportDownloadBffRequest,
            GetOpenTelemetryTraceFileExportDownloadBffResponse>
    {
        private readonly OpenTelemetryTraceFileExportNoPermissionsRequiredFeatureToggle noPermissionsRequiredFeatureToggle;
        private readonly IAccessChecker<SystemReport> accessChecker;
        private readonly ILogger logger;
        private readonly IClock clock;
        private readonly IOctopusPaths octopusPaths;

        public GetOpenTelemetryTraceFileExportDownloadBffRequestHandler(
            IAccessChecker<SystemReport> accessChecker,
            ILogger logger,
            IClock clock,
            IOctopusPaths octopusPaths,
            OpenTelemetryTraceFileExportNoPermissionsRequiredFeatureToggle noPermissionsRequiredFeatureToggle)
        {
            this.noPermissionsRequiredFeatureToggle = noPermissionsRequiredFeatureToggle;
            this.accessChecker = accessChecker;
            this.logger = logger;
            this.clock = clock;
            this.octopusPaths = octopusPaths;
        }

        public async
            Task<GetOpenTelemetryTraceFileExportDownloadBffResponse> Handle(
                GetOpenTelemetryTraceFileExportDownloadBffRequest request,
                CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // When the toggle is on, any caller can download without the SystemReport view check.
            if (!noPermissionsRequiredFeatureToggle.IsEnabled)
            {
                accessChecker.AssertCanViewDocumentTypeInAnyPartition();
            }

            // Creating a missing directory keeps Directory.EnumerateFiles below from throwing
            // DirectoryNotFoundException, so the export simply finds no files.
            var outputDirectory = OpenTelemetryTraceFileExportOutputDirectory.GetFromTelemetryDirectory(octopusPaths.TelemetryDirectory);
            if (!Directory.Exists(outputDirectory))
            {
                logger.Warning("Telemetry directory does not exist: {OutputDirectory}", outputDirectory);
                Directory.CreateDirectory(outputDirectory);
            }

            // The pattern also matches names such as traces-1.tar.gz, so the filter keeps only
            // names ending in .tar or .tar.inprogress, ignoring case.
            var filePaths = Directory.EnumerateFiles(outputDirectory, "traces-*.tar*", SearchOption.TopDirectoryOnly)
                .Where(f => f.EndsWith(".tar", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".tar.inprogress", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // With no files, a response is still returned, carrying the file name and a null
            // stream.
            if (filePaths.Length == 0)
            {
                logger.Information("No trace files found in {OutputDirectory}", outputDirectory);
            }

            // The UTC time uses dashes in place of colons so the name stays valid on every file
            // system, e.g. "calvador-traces-2024-01-31T13-05-09.jsonl.zst".
            var downloadFileName = $"calvador-traces-{clock.GetUtcTime():yyyy-MM-ddTHH-mm-ss}.jsonl.zst";
            // Nothing is opened here: the iterator only runs when RecompressionStream's
            // constructor and Read advance it.
            var dataEnumerator = GetTraceFileStreams(filePaths);

            // This needs to be disposed by caller https://learn.microsoft.com/en-us/dotnet/api/microsoft.aspnetcore.mvc.controllerbase.file
            var stream = filePaths.Length > 0 ? new RecompressionStream(dataEnumerator, logger) : null;

            return new GetOpenTelemetryTraceFileExportDownloadBffResponse(downloadFileName, stream);
        }

        /// <summary>
        /// Opens the next file only after the previous one is exhausted, and disposes each file
        /// with its TarReader when the loop moves on or the enumerator is disposed. With copyData
        /// false, each yielded DataStream reads straight from the open FileStream, so the consumer
        /// must finish it before asking for the next entry. An entry without a DataStream also ends
        /// that file's loop.
        /// </summary>
        IEnumerable<Stream> GetTraceFileStreams(string[] filePaths)
        {
            foreach (var filePath in filePaths)
            {
                // FileShare.ReadWrite lets a file open while another process still writes it; the
                // buffer is 81,920 bytes (4096 × 20).
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 4096 * 20, useAsync: true);
                using var reader = new TarReader(fileStream, leaveOpen: false);
                while (TryGetNextEntry(filePath, fileStream, reader) is { } entry && entry.DataStream != null)
                {
                    yield return entry.DataStream;
                }
            }
        }

        /// <summary>
        /// Returns null at the end of the archive and for a bad entry alike, and the caller's loop
        /// treats both as the end of that file. Example: data at offset 512 with length 10,000 in a
        /// 6,000-byte file gives 10,512 &gt; 6,000, so that entry and any later entries in the file
        /// are skipped.
        /// </summary>
        TarEntry? TryGetNextEntry(string filePath, FileStream fileStream, TarReader reader)
        {
            try
            {
                var entry = reader.GetNextEntry(copyData: false);
                if (entry != null && entry.DataOffset + entry.Length > fileStream.Length)
                {
                    logger.Warning(
                        "Skipping truncated entry in tar file {FilePath}: data ends at {DataEnd} but file is only {FileLength} bytes",
                        filePath,
                        entry.DataOffset + entry.Length,
                        fileStream.Length);
                    return null;
                }

                return entry;
            }
            catch (Exception ex)
            {
                // Any exception from GetNextEntry drops the rest of this file, but later files are
                // still read.
                logger.Warning(ex, "Skipping remaining entries in tar file {FilePath} due to corrupt header", filePath);
                return null;
            }
        }

        /// <summary>
        /// Forward-only stream that produces its bytes on demand: each refill decompresses one
        /// whole entry into compressionStream, which writes compressed bytes into bufferStream, and
        /// Read drains bufferStream before the next refill. A null compressionStream means every
        /// entry has been consumed and the output has been finished.
        /// </summary>
        sealed class RecompressionStream : Stream
        {
            readonly ILogger logger;
            readonly IEnumerator<Stream> dataEnumerator;
            readonly Decompressor decompressor = new();
            readonly MemoryStream bufferStream = new();
            CompressionStream? compressionStream;
            Stream? currentFile;
            long position;

            public RecompressionStream(IEnumerable<Stream> entryDataStreams, ILogger logger)
            {
                this.logger = logger;
                dataEnumerator = entryDataStreams.GetEnumerator();
                // Fetching the first entry opens the first file at construction; if the sequence
                // is empty, compressionStream stays null and Read returns 0 at once.
                if (dataEnumerator.MoveNext())
                {
                    currentFile = dataEnumerator.Current;
                    // leaveOpen keeps bufferStream usable after compressionStream is disposed, so
                    // the closing bytes written on disposal can still be read.
                    compressionStream = new CompressionStream(
                        bufferStream,
                        level: 6,
                        bufferSize: 0,
                        leaveOpen: true);
                }

                decompressor.LoadDictionary(OtlpJsonFileExporterZstdDictionary.Value);
            }

            /// <summary>
            /// Keeps filling the caller's buffer across refills and returns fewer bytes only once
            /// the data is exhausted. Example: asked for 100 with 30 left in bufferStream, it
            /// copies 30, refills from the next entry, then copies up to 70 more.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int bytesToRead)
            {
                if (bytesToRead == 0) return 0;

                var readFinished = 0;

                while (readFinished < bytesToRead)
                {
                    var remainingInBuffer = bufferStream.Length - bufferStream.Position;
                    if (remainingInBuffer > 0)
                    {
                        readFinished += bufferStream.Read(
                            buffer,
                            readFinished + offset,
                            (int)Math.Min(remainingInBuffer, bytesToRead - readFinished));
                    }
                    else
                    {
                        if (compressionStream is null)
                        {
                            // We're really out of data
                            break;
                        }

                        // bufferStream is fully drained at this point, so its old bytes are
                        // discarded and the new output starts at offset 0.
                        bufferStream.SetLength(0);
                        using var stream = new DecompressionStream(currentFile!, decompressor);
                        try
                        {
                            // If this throws, whatever was already decompressed from the entry
                            // stays in the output.
                            stream.CopyTo(compressionStream);
                        }
                        catch (Exception ex)
                        {
                            // This can happen when a writing process has not completed the file yet.
                            // Just stop processing and move on, so that we're not stuck.
                            logger.Warning(ex, "An exception was thrown when decompressing traces, ignoring this file and continuing");
                        }

                        // Advancing moves the TarReader past the entry just consumed and, at the
                        // end of a file, opens the next file.
                        if (dataEnumerator.MoveNext())
                        {
                            currentFile = dataEnumerator.Current;
                        }
                        else
                        {
                            currentFile = null;
                            // Disposing finishes the compressed output into bufferStream; those
                            // bytes are read on the next pass, before the null check ends the
                            // stream.
                            compressionStream.Dispose();
                            compressionStream = null;
                        }

                        // Writes left Position at the end, so it is rewound to make the new bytes
                        // readable.
                        bufferStream.Position = 0;
                    }
                }

                position += readFinished;
                return readFinished;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Disposing the enumerator closes any tar file still open, even if reading
                    // stopped early.
                    dataEnumerator.Dispose();
                    compressionStream?.Dispose();
                    bufferStream.Dispose();
                }

                base.Dispose(disposing);
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get => position;
                set => throw new NotSupportedException();
            }

            public override void Flush() => throw new NotSupportedException();
        }
    }
}
