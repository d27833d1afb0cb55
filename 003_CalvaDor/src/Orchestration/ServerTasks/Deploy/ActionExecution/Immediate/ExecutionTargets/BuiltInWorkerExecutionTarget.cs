/*
 * Runs a deployment script in-process through the injected local script runner instead of on a
 * remote machine. Execute takes the bootstrap script written in the runner's own syntax, sets it
 * as the command body, builds the command and awaits the runner under the Automatic security
 * context, all inside a tracing activity. File uploads are refused, and Dispose has nothing to
 * release.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Extensions;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;

public class BuiltInWorkerExecutionTarget : IExecutionTarget
{
    readonly ServerTaskId taskId;
    readonly ILocalScriptRunner localScriptRunner;

    public BuiltInWorkerExecutionTarget(ServerTaskId taskId, ILocalScriptRunner localScriptRunner)
    {
        this.taskId = taskId;
        this.localScriptRunner = localScriptRunner;
    }

    public Task<UploadResult> UploadFile(string fileName, DataStream package, ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // Returns a faulted task rather than throwing, so the NotSupportedException only surfaces
        // when the caller awaits the upload.
        return Task.FromException<UploadResult>(
            new NotSupportedException("Uploading files is not supported on the built-in worker"));
    }

    public async Task<ScriptResult> Execute(ExecuteScriptCommandBuilder commandBuilder,
        ScriptCollection bootstrapScripts, bool isRaw, ITaskLog taskLog,
        ScriptOutputActionHandler scriptOutputActionHandler, CancellationToken cancellationToken)
    {
        using var activity =
            ActivitySources.Default.StartActivity(nameof(BuiltInWorkerExecutionTarget) + "." + nameof(Execute));

        // The runner decides the syntax. If it wants PowerShell but the collection holds only
        // Bash, the message lists the supplied keys joined as an English list.
        if (!bootstrapScripts.TryGetValue(localScriptRunner.ScriptSyntax, out var localScript))
        {
            throw new(
                $"This target can only run {localScriptRunner.ScriptSyntax} scripts, but only {bootstrapScripts.Keys.Select(k => k.ToString()).ToArray().EnglishAnd()} scripts were supplied");
        }

        // The builder is changed in place, so the body must be set before Build is called on the
        // next line.
        commandBuilder.WithScriptBody(localScript);

        var command = commandBuilder.Build();

        return await localScriptRunner.Run(command, taskLog, scriptOutputActionHandler, cancellationToken,
            LocalScriptRunner.SecurityContext.Automatic);
    }

    public void Dispose()
    {
    }
}
