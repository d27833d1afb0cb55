/*
 * Keeps at most one SFTP client and one SSH client per scope. Each is opened through the factory
 * on first use and reused while it stays connected. Both getters use a check, then a lock, then a
 * second check, so that concurrent callers do not open duplicate connections. Each call returns a
 * new wrapper over the shared client, so callers should not dispose it themselves; the scope owns
 * the connections and closes them in Dispose. The result and wrapper classes adapt SSH.NET's async
 * upload and download results to the interfaces used elsewhere.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity;

public class ConnectionScope : IConnectionScope
{
    /// <summary>
    /// One lock serves both getters, so opening an SFTP connection and opening an SSH connection
    /// wait on each other.
    /// </summary>
    readonly object syncObj = new();
    readonly SshClientFactory sshClientFactory;
    readonly ITaskLog taskLog;

    SshClientFactory.DisposableBaseClient<SftpClient>? disposableSFptClient;
    SshClientFactory.DisposableBaseClient<SshClient>? disposableSshClient;
    bool isDisposed;

    public ConnectionScope(SshClientFactory sshClientFactory, ITaskLog taskLog)
    {
        this.sshClientFactory = sshClientFactory;
        this.taskLog = taskLog;
    }

    /// <summary>
    /// The endpoint fingerprint; two scopes for the same endpoint return the same value, which the
    /// facade uses in mutex keys.
    /// </summary>
    public string EndpointDiscriminator => sshClientFactory.Endpoint.Fingerprint;

    /// <summary>
    /// A client that exists but has dropped its connection counts as absent, so the next
    /// GetSftpClient opens a new one and overwrites this field.
    /// </summary>
    bool IsSftpClientConnected => disposableSFptClient != null && disposableSFptClient.Client.IsConnected;

    bool IsSshClientConnected => disposableSshClient != null && disposableSshClient.Client.IsConnected;

    public virtual ISftpClient GetSftpClient()
    {
        // Fast path without locking; the check is repeated inside the lock because another thread
        // may have connected in the meantime.
        if (IsSftpClientConnected)
            return new SftpClientWrapper(disposableSFptClient!.Client);

        lock (syncObj)
        {
            if (IsSftpClientConnected)
                return new SftpClientWrapper(disposableSFptClient!.Client);
            disposableSFptClient = sshClientFactory.EstablishSftpConnection(taskLog);
        }

        // The field is read after the lock is released; it was assigned inside the lock by this
        // call.
        return new SftpClientWrapper(disposableSFptClient.Client);
    }

    public virtual ISshClient GetSshClient()
    {
        if (IsSshClientConnected)
            return new SshClientWrapper(disposableSshClient!.Client);

        lock (syncObj)
        {
            if (IsSshClientConnected)
                return new SshClientWrapper(disposableSshClient!.Client);
            disposableSshClient = sshClientFactory.EstablishSshConnection(taskLog);
        }

        return new SshClientWrapper(disposableSshClient.Client);
    }

    /// <summary>
    /// Disposes only clients that are non-null and still connected; a second call returns
    /// immediately because of the isDisposed flag.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed)
            return;

        if (IsSftpClientConnected)
        {
            disposableSFptClient!.Dispose();
            taskLog.Verbose("SFTP connection disposed.");
        }

        if (IsSshClientConnected)
        {
            disposableSshClient!.Dispose();
            taskLog.Verbose("SSH connection disposed.");
        }

        isDisposed = true;
    }
}

/// <summary>
/// Exposes the SSH.NET result only through the interface, so EndUploadFile can hand the original
/// object back to the client; setting IsUploadCanceled writes straight through to it.
/// </summary>
sealed class FileUploadResult(SftpUploadAsyncResult wrappedResult) : IUploadResult
{
    SftpUploadAsyncResult IUploadResult.WrappedResult => wrappedResult;

    public bool IsCompleted => wrappedResult.IsCompleted;

    public ulong UploadedBytes => wrappedResult.UploadedBytes;

    public bool IsUploadCanceled
    {
        get => wrappedResult.IsUploadCanceled;
        set => wrappedResult.IsUploadCanceled = value;
    }
}

/// <summary>
/// Mirrors FileUploadResult for downloads; the wrapped result goes back to EndDownloadFile, and
/// cancellation writes through to it.
/// </summary>
sealed class FileDownloadResult(SftpDownloadAsyncResult wrappedResult) : IDownloadResult
{
    SftpDownloadAsyncResult IDownloadResult.WrappedResult => wrappedResult;

    public bool IsCompleted => wrappedResult.IsCompleted;

    public ulong DownloadedBytes => wrappedResult.DownloadedBytes;

    public bool IsDownloadCanceled
    {
        get => wrappedResult.IsDownloadCanceled;
        set => wrappedResult.IsDownloadCanceled = value;
    }
}

sealed class SftpClientWrapper(SftpClient client) : ISftpClient
{
    public bool IsConnected => client.IsConnected;

    public void Connect()
    {
        client.Connect();
    }

    public IUploadResult BeginUploadFile(Stream input, string remoteFilePath, bool canOverride)
    {
        // The cast assumes BeginUploadFile returns an SftpUploadAsyncResult. No callback or state
        // object is passed, so progress is only visible through UploadedBytes and IsCompleted.
        return new FileUploadResult(
            (SftpUploadAsyncResult)client.BeginUploadFile(input, remoteFilePath, canOverride, null, null));
    }

    public void EndUploadFile(IUploadResult result)
    {
        client.EndUploadFile(result.WrappedResult);
    }

    public IDownloadResult BeginDownloadFile(string remoteFilePath, Stream output, AsyncCallback asyncCallback)
    {
        return new FileDownloadResult((SftpDownloadAsyncResult)client.BeginDownloadFile(remoteFilePath, output,
            asyncCallback));
    }

    public void EndDownloadFile(IDownloadResult result)
    {
        client.EndDownloadFile(result.WrappedResult);
    }
}
