/*
 * Wraps an SSH.NET SFTP download result, exposing completion, downloaded byte count and a settable
 * cancel flag.
 */
namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity;

public interface IDownloadResult
{
    internal Renci.SshNet.Sftp.SftpDownloadAsyncResult WrappedResult { get; }

    bool IsCompleted { get; }

    ulong DownloadedBytes { get; }

    bool IsDownloadCanceled { get; set; }
}
