using System;
using System.IO;
using System.Text;
using Octopus.Core.Model.Logging;
using Octopus.Shared.Util;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Orchestration.Logging.Processing;

/// <summary>
/// An <see cref="ILogEntryProcessor"/> that writes log entries to a specified log file
/// </summary>
public class AppendToLogFile : ILogEntryProcessor
{
    readonly ILogEncoder encoder;
    readonly IOctopusFileSystem fileSystem;
    readonly string filePath;
    StreamWriter? writer;
    /// <summary>
    /// Set after a write or flush fails, so the next Process call reopens the file before it
    /// writes.
    /// </summary>
    bool reinitialize;

    /// <summary>
    /// Read once per process. With multi-node logging the file can also be written or deleted by
    /// others while it is open here.
    /// </summary>
    static readonly FileShare openFileSharingOption = new SupportMultiNodeTaskLoggingFeatureToggle().IsEnabled ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read;

    public AppendToLogFile(ILogEncoder encoder, IOctopusFileSystem fileSystem, string filePath)
    {
        this.encoder = encoder;
        this.fileSystem = fileSystem;
        this.filePath = filePath;
    }

    /// <summary>
    /// <see cref="AppendToLogFile"/> must be initialized by calling this method. This is reference assignment callback is guaranteed to occur after
    /// <see cref="AppendToLogFile"/> has been constructed. This handles the case where a tentacle is attempting to write a log file that is currently being read.
    /// </summary>
    public AppendToLogFile Initialize()
    {
        InitializeInternal();
        return this;
    }

    void InitializeInternal()
    {
        writer?.Dispose();
        // Writes UTF-8 without a BOM and throws on invalid characters instead of replacing them.
        var encoding = new UTF8Encoding(false, true);
        // The 10,000-character buffer with AutoFlush off means output reaches the file only on
        // Flush, on Dispose, or when the buffer fills.
        writer = new StreamWriter(fileSystem.OpenFile(filePath, FileMode.Append, FileAccess.Write, openFileSharingOption), encoding, 10_000);
        writer.AutoFlush = false;
        reinitialize = false;
    }

    /// <inheritdoc />
    public void Process(CorrelationId correlationId, ActivityLogEntry entry)
    {
        // Reopening here lets a later entry succeed after a failure, while the entry that failed
        // has already been rethrown to its caller.
        if (reinitialize)
        {
            InitializeInternal();
        }
        try
        {
            var output = encoder.Encode(correlationId, entry);
            writer!.Write(output);
        }
        catch (ObjectDisposedException)
        {
            reinitialize = true;
            throw;
        }
        catch (IOException)
        {
            reinitialize = true;
            throw;
        }
    }

    /// <inheritdoc />
    public void Flush()
    {
        // Failures are swallowed and only mark the writer for reopening; any buffered text that
        // could not be flushed is not retried.
        try
        {
            if(!reinitialize)
                writer?.Flush();
        }
        catch
        {
            reinitialize = true;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose never throws from flushing, but the writer's own Dispose may still throw.
        try
        {
            Flush();
        }
        catch
        {
        }
        writer?.Dispose();
        writer = null;
    }
}
