/*
 * Uploads files to an SSH target and runs Bash scripts on it. Each call opens a new
 * ConnectionScope from the client factory and wraps it in a remote-endpoint facade built with the
 * Bash paths and the per-machine logger. The call then hands its work to that facade. The scope is
 * disposed when the call finishes, so no connection is shared between calls. The first Execute
 * overload builds a script output filter and passes it to the second. The second picks the Bash
 * bootstrap script, sets it as the command body and, unless the command is raw, configures it to
 * be invoked through bash.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Extensions;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.Orchestration.Targets.Ssh.Connectivity;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Serilog;
using SshRemoteEndpointFacade = CalvaDor.Orchestration.Targets.Ssh.SshRemoteEndpointFacade;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;

public class SshBashExecutionTarget : ISshBashExecutionTarget
{
    readonly SshClientFactory sshClientFactory;
    readonly SshRemoteEndpointFacade.IFactory remoteEndpointFactory;
    readonly SshBashPaths sshBashPaths;
    readonly ScriptOutputFilter.Factory scriptFilterFactory;
    readonly ILogger loggerForMachine;

    public SshBashExecutionTarget(
        SshClientFactory sshClientFactory,
        SshRemoteEndpointFacade.IFactory remoteEndpointFactory,
        SshBashPaths sshBashPaths,
        ScriptOutputFilter.Factory scriptFilterFactory,
        ILogger loggerForMachine)
    {
        this.sshClientFactory = sshClientFactory;
        this.remoteEndpointFactory = remoteEndpointFactory;
        this.sshBashPaths = sshBashPaths;
        this.scriptFilterFactory = scriptFilterFactory;
        this.loggerForMachine = loggerForMachine;
    }

    public async Task<UploadResult> UploadFile(string fileName, DataStream package, ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        using var activity =
            ActivitySources.Default.StartActivity($"{nameof(SshBashExecutionTarget)} {nameof(UploadFile)}");
        // Activities are null when no listener samples them, hence the null-conditional calls. The
        // tags record the file name and byte length.
        activity?.AddTag("octopus.file.name", fileName);
        activity?.AddTag("octopus.file.size", package.Length);
        // The upload is awaited inside the using scope, so the connection stays open until the
        // transfer completes and is disposed straight after.
        using var client = new ConnectionScope(sshClientFactory, taskLog);
        var executor = remoteEndpointFactory.Create(client, sshBashPaths, loggerForMachine);
        return await executor.UploadFile(fileName, package, taskLog, cancellationToken);
    }

    public async Task<ScriptResult> Execute(ExecuteScriptCommandBuilder commandBuilder,
        ScriptCollection bootstrapScripts, bool isRaw, ITaskLog taskLog,
        ScriptOutputActionHandler scriptOutputActionHandler,
        CancellationToken cancellationToken)
    {
        // The filter combines the task log, a Serilog-backed data logger for this machine and the
        // caller's output handler. Script output is routed through it.
        var scriptFilter = scriptFilterFactory(taskLog, new SerilogCalamariDataLogger(loggerForMachine),
            scriptOutputActionHandler);
        return await Execute(commandBuilder, bootstrapScripts, isRaw, taskLog, scriptFilter, cancellationToken);
    }

    public async Task<ScriptResult> Execute(ExecuteScriptCommandBuilder commandBuilder,
        ScriptCollection bootstrapScripts,
        bool isRaw, ITaskLog taskLog, IScriptOutputFilter scriptOutputFilter, CancellationToken cancellationToken)
    {
        using var activity =
            ActivitySources.Default.StartActivity($"{nameof(SshBashExecutionTarget)}.{nameof(Execute)}");

        // Only Bash is accepted, whatever other syntaxes the collection holds. A PowerShell-only
        // collection throws before any SSH connection is opened.
        if (!bootstrapScripts.TryGetValue(ScriptSyntax.Bash, out var bootstrapScript))
        {
            throw new(
                $"This target can only run {ScriptSyntax.Bash} scripts, but only {bootstrapScripts.Keys.Select(k => k.ToString()).ToArray().EnglishAnd()} scripts were supplied");
        }

        commandBuilder.WithScriptBody(bootstrapScript);

        // Raw commands are built exactly as given. Otherwise the builder wraps the body so it runs
        // through bash at the locations in sshBashPaths.
        var command = isRaw ? commandBuilder.Build() : commandBuilder.ConfigureToInvokeWithBash(sshBashPaths);

        // The connection opens only after the command is built, so build failures never cost a
        // connection.
        using var client = new ConnectionScope(sshClientFactory, taskLog);
        var executor = remoteEndpointFactory.Create(client, sshBashPaths, loggerForMachine);

        return await executor.ExecuteCommand(command,
            taskLog,
            scriptOutputFilter,
            cancellationToken);
    }

    /// <summary>
    /// Connections live only for a single call, so the target holds nothing to dispose.
    /// </summary>
    public void Dispose()
    {
    }
}
