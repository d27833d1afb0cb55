/*
 * Carries out file transfers and bash script runs on an SSH endpoint, using the connection scope's
 * shared SFTP and SSH clients and the observer that drives each transfer or command. An upload
 * resolves a bare file name into the target's Files directory and creates the remote directory
 * with a separate command. It then streams the content over SFTP and returns the canonical remote
 * path together with a hash. A script run uploads its files one at a time, sends the script body
 * over SSH while routing stdout and stderr lines into the output filter, and then deletes the
 * task's working directory. Disposing the executor disposes the scope.
 */
using System.Text;
using Halibut;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Scripts;
using Octopus.Core.Orchestration.Targets.Scripting;
using Serilog;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh.Connectivity;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Path = System.IO.Path;

namespace CalvaDor.Orchestration.Targets.Ssh;

public partial class SshBashExecutor : ISshBashExecutor
{
    public string EndpointDiscriminator => connectionScope.EndpointDiscriminator;

    readonly IConnectionScope connectionScope;
    readonly SshBashPaths sshBashPaths;
    readonly ISshCommandObserver observer;
    readonly ScriptOutputFilter.Factory scriptOutputFactory;
    readonly ILogger logger;

    /// <summary>
    /// Creates an executor for a given scope and path set; the facade factory uses this to pair one
    /// executor with each connection scope.
    /// </summary>
    public delegate ISshBashExecutor Factory(IConnectionScope connectionScope, SshBashPaths sshBashPaths);

    public SshBashExecutor(
        IConnectionScope connectionScope,
        SshBashPaths sshBashPaths,
        ISshCommandObserver observer,
        ScriptOutputFilter.Factory scriptOutputFactory,
        ILogger logger)
    {
        this.connectionScope = connectionScope;
        this.sshBashPaths = sshBashPaths;
        this.observer = observer;
        this.scriptOutputFactory = scriptOutputFactory;
        this.logger = logger;
    }

    public async Task<UploadResult> UploadFile(string remotePath,
        DataStream upload,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        taskLog.Verbose("Requesting upload...");
        // A null stream is not an error: the result carries the path, a null hash and a length of
        // 0.
        if (upload == null)
        {
            taskLog.Trace("Client requested a file upload, but no content stream was provided.");
            return new UploadResult(remotePath, null, 0);
        }

        // If remotePath is "script.sh", filename equals remotePath, so the path becomes
        // "$HOME/.octopus/<slug>/Files/script.sh".
        var filename = Path.GetFileName(remotePath);
        // No directory was supplied with the upload, we assume that this is to the users home directory.
        if (filename == remotePath)
            remotePath = sshBashPaths.BuildPath(sshBashPaths.TentacleHome, "Files", filename);

        // Cuts off the file name and the separator before it. For "/tmp/a/b.txt" (12 characters)
        // and "b.txt" (5), Substring(0, 12 - 5 - 1) gives "/tmp/a".
        var remoteDirectory = remotePath.Substring(0, remotePath.Length - filename.Length - 1);

        var errorStreamBuilder = new StringBuilder();
        //The SFTP tool used to upload a file to the remote endpoint does not want to create a directory or handle a
        //multi level directory, thus we use a different tool to create all the directories require. 
        if (!EnsureDirectoryExists(remoteDirectory, errorStreamBuilder, cancellationToken))
        {
            taskLog.Error($"Failed to create directory {remoteDirectory} to upload file {filename}.");
            taskLog.Error(errorStreamBuilder.ToString());

            // A directory failure is reported in the task log and returns a null hash and 0 length
            // instead of throwing.
            return new UploadResult(remotePath, null, 0);
        }

        taskLog.Verbose("Beginning streaming transfer of " + filename + " to " + Path.GetDirectoryName(remotePath));
        var progressMessage = "Uploading: " + Path.GetFileName(remotePath);
        // The observer drives the transfer until it finishes and reports progress through the task
        // log under "Uploading: <name>".
        var result = await observer.UploadStreamUntilComplete(connectionScope.GetSftpClient(),
            remotePath,
            upload,
            taskLog,
            cancellationToken,
            progress => taskLog.UpdateProgress(progress, progressMessage));

        taskLog.Verbose("Stream transfer complete");

        // The canonical path and the hash are each fetched with separate remote operations after
        // the transfer has finished.
        return new UploadResult(
            SshOperation.Canonicalize(connectionScope, observer, remotePath, cancellationToken),
            SshOperation.CalculateHash(connectionScope, observer, remotePath, cancellationToken),
            result);
    }

    /// <summary>
    /// Uploads the command's files in order, runs the script, and then removes the working
    /// directory. The upload results are not checked before the script runs.
    /// </summary>
    public async Task<ScriptResult> ExecuteCommand(ExecuteScriptCommand command,
        ITaskLog taskLog,
        ScriptOutputActionHandler scriptOutputActionHandler,
        CancellationToken cancellationToken)
    {
        var filter = scriptOutputFactory(taskLog, new SerilogCalamariDataLogger(logger), scriptOutputActionHandler);
        foreach (var file in command.Files)
        {
            await UploadFile(file.Name, file.Contents, taskLog, cancellationToken);
        }

        // The script runs synchronously on the calling thread even though the method is async.
        var return_ = ReadUntilComplete(command, filter, cancellationToken);

        RemoveWorkingDirectory(cancellationToken);
        return return_;
    }

    /// <summary>
    /// Routes each stdout and stderr line into the filter with its source. Finish is called after
    /// the script exits and before the result, with its exit code, is built from the filter.
    /// </summary>
    public ScriptResult ReadUntilComplete(ExecuteScriptCommand command, IScriptOutputFilter filter,
        CancellationToken cancellationToken)
    {
        var exitCode = observer.ReadUntilComplete(connectionScope.GetSshClient(),
            command.ScriptBody,
            cancellationToken,
            lines => filter.Write(lines.Select(o => new ProcessOutput(ProcessOutputSource.StdOut, o))),
            lines => filter.Write(lines.Select(o => new ProcessOutput(ProcessOutputSource.StdErr, o))));
        filter.Finish();
        return ScriptResult.FromScriptOutputFilter(exitCode, filter);
    }

    /// <summary>
    /// The path is inside double quotes, so the remote shell still expands the leading $HOME from
    /// SshBashPaths. Null callbacks mean any output of rm is not forwarded.
    /// </summary>
    public void RemoveWorkingDirectory(CancellationToken cancellationToken)
    {
        //Should be in `exitOrphanTrackedProcesses'` but because the atomic sorting and interleaving, it could end up that we
        //never clean up these folders since exitOrphanTrackedProcesses is only run once.
        observer.ReadUntilComplete(connectionScope.GetSshClient(), "rm -fr \"" + sshBashPaths.WorkingDirectory + "\"", cancellationToken, null, null);
    }

    public async Task<DataStream> DownloadArtifact(CollectedArtifact artifact,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var remotePath = artifact.Path;

        taskLog.Trace($"Begin streaming file download: {remotePath}");
        var progressMessage = "Downloading: " + Path.GetFileName(remotePath);
        // The artifact's length is passed to the observer together with the path; progress is
        // reported as "Downloading: <name>".
        var downloadStream = await observer.DownloadStreamUntilComplete(connectionScope.GetSftpClient(),
            remotePath,
            artifact.Length,
            taskLog,
            cancellationToken,
            progress => taskLog.UpdateProgress(progress, progressMessage));

        taskLog.Trace($"Finished streaming file download: {remotePath}");
        return downloadStream;
    }

    public void Dispose()
    {
        // The executor owns the scope here: disposing it closes the SFTP and SSH connections.
        connectionScope?.Dispose();
    }
}
