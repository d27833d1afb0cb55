/*
 * Writes the events of one day as JSON lines to a file in the event export directory, then gzips
 * that file into a separate archive and deletes the uncompressed copy. The constructor opens the
 * file in append mode, so text left by an earlier run stays in place and new events follow it.
 * Callers call Write for each event, then Close once, then CompressExportFile. Close may not be
 * repeated, Write fails after Close, and compressing fails before Close. Dispose releases the
 * streams only when Close has not already done so.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Configuration;
using Octopus.Core.Util;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.EventRetention
{
    public class EventExportFile : IDisposable
    {
        readonly string exportBaseName;
        readonly string exportFileName;
        readonly FileStream file;
        readonly StreamWriter fileWriter;
        readonly JsonTextWriter writer;
        readonly EventSerializer eventSerializer = new();
        readonly IOctopusFileSystem fileSystem;
        readonly ILogger logger;
        /// <summary>
        /// Read before the file is opened, because opening in append mode creates the file; Write
        /// uses it to decide whether the first event needs a preceding line break.
        /// </summary>
        readonly bool fileExistedBefore;
        int exportedEventCount;
        bool isClosed;

        public EventExportFile(DateTime day, IOctopusFileSystem fileSystem, IOctopusPaths octopusPaths, ILogger logger)
        {
            this.fileSystem = fileSystem;
            this.logger = logger;

            // The name depends only on the date of the day, so every export for that day goes to
            // the same .jsonl file.
            exportBaseName = $"events-{day:yyyy-MM-dd}";
            exportFileName = PathConverter.MakeAbsolute(octopusPaths.EventExportDirectory, exportBaseName + ".jsonl");

            fileSystem.EnsureDirectoryExists(octopusPaths.EventExportDirectory);
            fileExistedBefore = fileSystem.FileExists(exportFileName);

            file = new FileStream(exportFileName, FileMode.Append, FileAccess.Write);
            fileWriter = new StreamWriter(file);
            writer = new JsonTextWriter(fileWriter);

            logger.Information("Exporting events to {EventFile}", exportBaseName);
        }

        public void Dispose()
        {
            if (isClosed)
                return;
            DisposeFileWriters();
        }

        /// <summary>
        /// Releases the JSON writer first, then the StreamWriter under it, then the file stream.
        /// </summary>
        void DisposeFileWriters() {
            ((IDisposable)writer).Dispose();
            fileWriter.Dispose();
            file.Dispose();
        }

        public void Close()
        {
            if (isClosed)
                throw new InvalidOperationException($"Cannot close file {exportBaseName} as it has already been closed.");

            isClosed = true;
            // Pushes buffered JSON text through to the file before the streams are released.
            writer.Flush();
            DisposeFileWriters();

            logger.Information("Exported {EventCount} events to {EventFile}", exportedEventCount, exportBaseName);
        }

        public async Task Write(ArchivableEvent @event, CancellationToken cancellationToken)
        {
            if (isClosed)
                throw new InvalidOperationException($"Cannot write to file {exportBaseName} as it has already been closed.");

            // Line breaks go before each event rather than after it. A fresh file therefore has no
            // leading blank line, and in a reused file the first new event starts on its own line.
            if (fileExistedBefore || exportedEventCount > 0)
                await fileWriter.WriteLineAsync();

            eventSerializer.Serialize(writer, @event);

            exportedEventCount++;
        }

        public async Task CompressExportFile(CancellationToken cancellationToken)
        {
            if (!isClosed)
                throw new InvalidOperationException($"Cannot compress file {exportBaseName} as it has not been closed.");

            // The size is read before the export file is deleted, because it is needed for the
            // ratio logged at the end.
            var beforeSize = fileSystem.GetFileSize(exportFileName);
            var compressedFile = GetNextAvailableFileName();
            // CreateNew would fail on an existing file, which is why the archive name is checked
            // for availability first.
            await using (var exportFileStream = fileSystem.OpenFile(exportFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var archiveFileStream = System.IO.File.Open(compressedFile, FileMode.CreateNew))
            await using (var archiveZipStream = new GZipStream(archiveFileStream, CompressionMode.Compress))
            {
                await exportFileStream.CopyToAsync(archiveZipStream, cancellationToken);
            }
            // Runs after the using blocks dispose the gzip stream, so the archive is complete
            // before the source file is removed.
            await fileSystem.DeleteFileAsync(exportFileName, cancellationToken);

            var afterSize = fileSystem.GetFileSize(compressedFile);
            // For example, 1000 bytes compressed to 150 gives 0.15, which P2 logs as 15.00%.
            var ratio = (double)afterSize / beforeSize;

            logger.Debug("Compressed {InFile} to {OutFile} ({CompressionRatio:P2})", exportBaseName, compressedFile, ratio);
        }

        string GetNextAvailableFileName()
        {
            // Turns the ".jsonl" extension into ".jsonl.gz". If that file exists, the loop tries
            // ".jsonl.2.gz", then ".jsonl.3.gz", and so on; attempt starts at 1 and is incremented
            // first, so the first alternative is 2.
            var compressedFile = Path.ChangeExtension(exportFileName, "jsonl.gz");
            var attempt = 1;
            while (System.IO.File.Exists(compressedFile))
            {
                attempt++;
                logger.Warning("Audit log compressed file already exists. Trying another file name (attempt {Attempt})", attempt);
                compressedFile = Path.ChangeExtension(exportFileName, $"jsonl.{attempt}.gz");
            }

            return compressedFile;
        }

        /// <summary>
        /// Lets EventRetention open an export file from the day alone, once for each day it meets
        /// in a batch.
        /// </summary>
        public delegate EventExportFile Factory(DateTime day);
    }
}
