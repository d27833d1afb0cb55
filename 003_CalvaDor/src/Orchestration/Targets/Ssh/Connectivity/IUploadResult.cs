/*
 * Wraps an SSH.NET SFTP upload result, exposing completion, uploaded byte count and a settable
 * cancel flag.
 */
namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity;

public interface IUploadResult
{
    internal Renci.SshNet.Sftp.SftpUploadAsyncResult WrappedResult { get; }

    bool IsCompleted { get; }

    ulong UploadedBytes { get; }

    bool IsUploadCanceled { get; set; }
}
