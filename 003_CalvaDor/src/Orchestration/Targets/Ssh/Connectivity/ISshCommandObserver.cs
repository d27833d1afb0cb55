/*
 * Drives SSH and SFTP operations to completion with cancellation. It runs a command to its end,
 * downloads a remote file into a DataStream, and uploads a DataStream to a remote path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity;

public interface ISshCommandObserver
{
    /// <summary>
    /// stdOutReadLine and stdErrReadLine are optional, and each receives lines as read-only lists.
    /// </summary>
    int ReadUntilComplete(
        ISshClient client,
        string commandText,
        CancellationToken cancellationToken,
        Action<IReadOnlyList<string>>? stdOutReadLine = null,
        Action<IReadOnlyList<string>>? stdErrReadLine = null);

    /// <summary>
    /// totalLength comes from the caller. The optional progress callback receives int values.
    /// </summary>
    Task<DataStream> DownloadStreamUntilComplete(
        ISftpClient client, 
        string remotePath, 
        long totalLength, 
        ITaskLog taskLog,
        CancellationToken cancellationToken,
        Action<int>? progress = null);

    /// <summary>
    /// Returns a long, and takes the same optional int progress callback as the download.
    /// </summary>
    Task<long> UploadStreamUntilComplete(
        ISftpClient client, 
        string remotePath, 
        DataStream upload, 
        ITaskLog taskLog, 
        CancellationToken cancellationToken,
        Action<int>? progress = null);
}
