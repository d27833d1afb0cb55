/*
 * Serves file uploads and script runs for an SSH endpoint. The Factory builds each facade over a
 * fresh executor and wraps it in the error-logging decorator. ExecuteCommand holds a script
 * isolation mutex, keyed by this type, the endpoint fingerprint and the command's mutex name, for
 * the whole run. Inside it, files are uploaded, the script runs, each collected artifact is
 * downloaded and saved to the artifact store, and then the working directory is removed.
 * Cancellation follows the server task's token, which is read from the task context at
 * construction.
 */
using Halibut;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Shared.Scripts;
using Octopus.Core.Tasks;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Serilog;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh.Connectivity;
using CalvaDor.Orchestration.Targets.Ssh.Observability;

namespace CalvaDor.Orchestration.Targets.Ssh;

public class SshRemoteEndpointFacade : IRemoteEndpointFacade
{
    public interface IFactory
    {
        IRemoteEndpointFacade Create(ConnectionScope connectionScope, SshBashPaths sshBashPaths, ILogger loggerForMachine);
    }

    public class Factory : IFactory
    {
        readonly IArtifactFactory artifactFactory;
        readonly IArtifactStore artifactStore;
        readonly SshBashExecutor.Factory scriptExecutorFactory;
        readonly ITaskContext taskContext;

        public Factory(IArtifactFactory artifactFactory,
            IArtifactStore artifactStore,
            ITaskContext taskContext,
            SshBashExecutor.Factory scriptExecutorFactory)
        {
            this.artifactFactory = artifactFactory;
            this.artifactStore = artifactStore;
            this.taskContext = taskContext;
            this.scriptExecutorFactory = scriptExecutorFactory;
        }

        /// <summary>
        /// The decorator is outermost, so SSH errors from this facade and its executor are logged
        /// with the machine's logger.
        /// </summary>
        public IRemoteEndpointFacade Create(ConnectionScope connectionScope, SshBashPaths sshBashPaths, ILogger loggerForMachine)
        {
            return new ErrorLoggingSshRemoteEndpointFacadeDecorator(
                new SshRemoteEndpointFacade(
                    scriptExecutorFactory(connectionScope, sshBashPaths),
                    artifactFactory,
                    artifactStore,
                    taskContext,
                    loggerForMachine),
                loggerForMachine);
        }
    }

    readonly ISshBashExecutor sshExecutor;
    readonly IArtifactFactory artifactFactory;
    readonly IArtifactStore artifactStore;
    readonly ITaskContext taskContext;
    readonly CancellationToken serverTaskCancellationToken;
    readonly ILogger logger;

    public SshRemoteEndpointFacade(ISshBashExecutor sshExecutor,
        IArtifactFactory artifactFactory,
        IArtifactStore artifactStore,
        ITaskContext taskContext,
        ILogger logger)
    {
        this.sshExecutor = sshExecutor;
        this.artifactFactory = artifactFactory;
        this.artifactStore = artifactStore;
        this.taskContext = taskContext;
        // Captured once, so later calls cannot switch to another task's token.
        serverTaskCancellationToken = taskContext.CancellationToken;
        this.logger = logger;
    }

    /// <summary>
    /// For example, "SshRemoteEndpointFacade-&lt;fingerprint&gt;-&lt;mutexName&gt;". Facades for
    /// the same endpoint and mutex name contend for the same mutex.
    /// </summary>
    string TaskMutexKey(string mutexName)
    {
        return $"{GetType().Name}-{sshExecutor.EndpointDiscriminator}-{mutexName}";
    }

    public async Task<UploadResult> UploadFile(string remotePath,
        DataStream upload,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // The cancellationToken argument is not used; only the server task token can cancel the
        // upload.
        return await sshExecutor.UploadFile(remotePath, upload, taskLog, serverTaskCancellationToken);
    }

    public async Task<ScriptResult> ExecuteCommand(ExecuteScriptCommand command,
        ITaskLog taskLog,
        IScriptOutputFilter scriptOutputFilter,
        CancellationToken cancellationToken)
    {
        // The linked token is cancelled when either the caller's token or the server task token is
        // cancelled.
        var linkedTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, serverTaskCancellationToken);
        var serverLinkedCancellationToken = linkedTokenSource.Token;

        // The mutex is held across uploads, the script run, artifact downloads and cleanup, and
        // the using block releases it even when one of them throws. Mutex status messages go to
        // the script output as stdout.
        using (ScriptIsolationMutex.Acquire(command.IsolationConfiguration.IsolationLevel,
                   command.IsolationConfiguration.MutexTimeout,
                   TaskMutexKey(command.IsolationConfiguration.MutexName),
                   message => scriptOutputFilter.Write(ProcessOutputSource.StdOut, message),
                   taskContext.TaskId,
                   serverLinkedCancellationToken,
                   logger))
        {
            foreach (var file in command.Files)
            {
                await sshExecutor.UploadFile(file.Name, file.Contents, taskLog, serverLinkedCancellationToken);
            }


            // The executor's ReadUntilComplete is called instead of its ExecuteCommand so that
            // artifacts are downloaded before the working directory is removed.
            var output = sshExecutor.ReadUntilComplete(command, scriptOutputFilter, serverLinkedCancellationToken);
            // We have to download all the artifacts outside of the ExecuteScript as Octopus uses a different webclient
            // for downloading artifacts.
            foreach (var artifact in output.Artifacts)
            {
                // Artifact downloads use only the server task token, not the linked one.
                await DownloadArtifact(artifact, taskLog, serverTaskCancellationToken);
            }

            sshExecutor.RemoveWorkingDirectory(serverLinkedCancellationToken);

            return output;
        }
    }

    /// <summary>
    /// The file is fully downloaded first; an artifact record is then created under the task and
    /// the log's correlation id, and the stream is saved against it.
    /// </summary>
    async Task DownloadArtifact(CollectedArtifact artifact, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var downloadStream = await sshExecutor.DownloadArtifact(artifact, taskLog, cancellationToken);
        var sshArtifact = await artifactFactory.Create(taskContext.TaskId.ToServerTaskId(),
            artifact.Name,
            taskLog.CorrelationId,
            cancellationToken);
        await artifactStore.Save(sshArtifact, downloadStream, cancellationToken);
    }

    public void Dispose()
    {
        // Disposing the executor also disposes its connection scope.
        sshExecutor.Dispose();
    }
}
