/*
 * Builds the shell script commands for a Tentacle or SSH target, either to run script files or to
 * upload a deployment package. The SSH overloads derive the task id from the script execution id
 * and delegate to the general builders, which take the task id and ticket explicitly. Both general
 * builders start from the isolation level and mutex name on the side effect and attach the script
 * ticket. Callers get the builder back and finish the command themselves.
 */
using System.IO;
using System.Linq;
using Halibut;
using Octopus.Core.Packages.PackageConversion.Streams;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;
using ScriptFileWithContent = CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec.ScriptFileWithContent;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

public static class ExecuteScriptCommandBuilderFactory
{
    public static ExecuteScriptCommandBuilder CreateSshBuilder(StartSshScriptSideEffect sideEffect, ScriptTicket scriptTicket)
    {
        // Only the task id half of the pair is used; the ticket the caller passes in is applied
        // instead of the one derived here.
        var (taskId, _) = sideEffect.ScriptExecutionId.GetTaskIdAndScriptTicketFromScriptExecutionId();
        return CreateExecuteScriptCommandBuilder(sideEffect, scriptTicket, taskId);
    }

    public static ExecuteScriptCommandBuilder CreateExecuteScriptCommandBuilder(IHaveStartExecuteScriptCommandData sideEffect, ScriptTicket scriptTicket, string taskId)
    {
        // Each file's content bytes are wrapped as a data stream under its given name, and the
        // array keeps the side effect's order.
        var scriptFiles = sideEffect.ScriptFiles
            .Select(s => new ScriptFile(s.Name, DataStream.FromBytes(s.Content)))
            .ToArray();
        
        var builder = new ExecuteShellScriptCommandBuilder(taskId, sideEffect.ScriptIsolationLevel)
            .WithIsolationMutexName(sideEffect.IsolationMutexName)
            .WithArguments(sideEffect.BootstrapperArguments)
            .WithFiles(scriptFiles)
            .WithScriptTicket(scriptTicket);

        // When the side effect has no timeout, nothing is set, and whatever the builder does by
        // default stays in place.
        if (sideEffect.IsolationMutexTimeout.HasValue)
        {
            builder.WithIsolationMutexTimeout(sideEffect.IsolationMutexTimeout.Value);
        }

        return builder;
    }

    public static ExecuteScriptCommandBuilder CreateSshBuilder(StartSshPackageInstallationScriptSideEffect sideEffect, ScriptTicket scriptTicket, Stream packageStream, IProgressReporter progressReporter)
    {
        var (taskId, _) = sideEffect.ScriptExecutionId.GetTaskIdAndScriptTicketFromScriptExecutionId();
        return CreateInstallPackageCommandBuilder(sideEffect, packageStream, progressReporter, scriptTicket, taskId);
    }

    public static ExecuteScriptCommandBuilder CreateInstallPackageCommandBuilder(IHaveStartPackageInstallationExecuteScriptCommandData sideEffect, Stream packageStream, IProgressReporter progressReporter, ScriptTicket scriptTicket, string taskId)
    {
        var messageText = $"Uploading {sideEffect.DeploymentPackageVersion.PackageId} package, version {sideEffect.DeploymentPackageVersion.Version}";
        // Reading the package stream reports progress with a fixed message built from the package
        // id and version, for example "Uploading Acme.Web package, version 1.2.0".
        var dataStream = packageStream.ToDataStreamWithProgressReporting(progress => progressReporter.UpdateProgress(progress, messageText));
        // The package is the single script file, under the side effect's package filename; this
        // builder sets no bootstrapper arguments and no mutex timeout.
        var scriptFile = new ScriptFile(sideEffect.PackageFilename, dataStream);
        
        var builder = new ExecuteShellScriptCommandBuilder(taskId, sideEffect.ScriptIsolationLevel)
            .WithIsolationMutexName(sideEffect.IsolationMutexName)
            .WithScriptFile(scriptFile)
            .WithScriptTicket(scriptTicket);

        return builder;
    }
}
