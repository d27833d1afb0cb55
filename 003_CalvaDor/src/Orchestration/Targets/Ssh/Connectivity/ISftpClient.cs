/*
 * SFTP client with Connect and Begin/End pairs for upload and download. Each End call takes the
 * result type that its Begin call returns.
 */
using System;
using System.IO;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity;

public interface ISftpClient
{
    bool IsConnected { get; }

    void Connect();

    IUploadResult BeginUploadFile(Stream input, string remoteFilePath, bool canOverride);

    void EndUploadFile(IUploadResult result);

    /// <summary>
    /// asyncCallback is nullable, so a download can be started without a callback.
    /// </summary>
    IDownloadResult BeginDownloadFile(string remoteFilePath, Stream output, AsyncCallback? asyncCallback);

    void EndDownloadFile(IDownloadResult result);
}
