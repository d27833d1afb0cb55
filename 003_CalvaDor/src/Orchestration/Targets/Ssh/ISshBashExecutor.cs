/*
 * Runs Bash work over SSH for one endpoint named by EndpointDiscriminator. It uploads files,
 * executes script commands, reads a command to completion, removes the working directory and
 * downloads collected artifacts. It is disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.Targets.Ssh;

public interface ISshBashExecutor : IDisposable
{
    string EndpointDiscriminator { get; }
    Task<UploadResult> UploadFile(string remotePath,
        DataStream upload,
        ITaskLog taskLog,
        CancellationToken cancellationToken);

    /// <summary>
    /// Asynchronous, with output sent to a ScriptOutputActionHandler.
    /// </summary>
    Task<ScriptResult> ExecuteCommand(ExecuteScriptCommand command, ITaskLog taskLog,
        ScriptOutputActionHandler scriptOutputActionHandler,
        CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous, unlike ExecuteCommand, and takes an IScriptOutputFilter instead of a handler.
    /// </summary>
    ScriptResult ReadUntilComplete(ExecuteScriptCommand command, IScriptOutputFilter filter,
        CancellationToken cancellationToken);

    void RemoveWorkingDirectory(CancellationToken cancellationToken);

    /// <summary>
    /// Returns the artifact contents as a DataStream.
    /// </summary>
    Task<DataStream> DownloadArtifact(CollectedArtifact artifact, ITaskLog taskLog, CancellationToken cancellationToken);
}
