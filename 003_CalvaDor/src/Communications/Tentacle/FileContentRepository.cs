/*
 * Stores data stream contents as files in the configured data streams directory, one file per
 * name, and opens them again for rehydration. The constructor makes sure the directory exists.
 * Write saves the stream through its receiver. OpenFileStream returns the open file together with
 * a cleanup action that deletes it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Halibut.Queue.Redis.MessageStorage;
using CalvaDor.Communications.Tentacle.DataStreamSerialization;
using Octopus.Core.Configuration;
using Octopus.Core.Diagnostics;
using Octopus.Core.Util;
using Octopus.Diagnostics.OpenTelemetry;
using Serilog;

namespace CalvaDor.Communications.Tentacle;

public class FileContentRepository : IDataStreamContentRepository
{
    private readonly IOctopusPaths octopusPaths;
    private readonly ILogger logger;

    public FileContentRepository(IOctopusPaths octopusPaths, ILogger logger)
    {
        this.octopusPaths = octopusPaths;
        this.logger = logger;

        Initialize();
    }

    internal void Initialize()
    {
        var dataStreamsDirectory = Path.Combine(octopusPaths.DataStreamsDirectory);

        if (!Directory.Exists(dataStreamsDirectory))
        {
            Directory.CreateDirectory(dataStreamsDirectory);
        }
    }

    /// <summary>
    /// The file name is used as given, so callers decide uniqueness; DataStreamStorage passes the
    /// stream Id.
    /// </summary>
    public async Task Write(string fileName, DataStream dataStream, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.PollingClients.StartActivity("FileContentRepository.Write");
        activity?.SetTag("octopus.polling_clients.file_name", fileName);

        var filePath = Path.Combine(octopusPaths.DataStreamsDirectory, fileName);
        await dataStream.Receiver().SaveToAsync(filePath, cancellationToken);
    }

    public DataStreamRehydrationData OpenFileStream(string fileName)
    {
        var filePath = Path.Combine(octopusPaths.DataStreamsDirectory, fileName);
        // The share flags let other handles read, write or delete the file while this one is open.
        // The buffer is 64 KiB (65,536 bytes).
        var fileStream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 64 * 1024);

        // Cleanup returned with the stream deletes the file if it still exists. A failed delete is
        // logged as a warning rather than thrown, so cleanup does not fail the caller.
        var afterDownload = new FuncAsyncDisposable(async () =>
        {
            await Task.CompletedTask;
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Could not delete {File}", filePath);
            }
        });

        return new DataStreamRehydrationData(fileStream, afterDownload);
    }
}
