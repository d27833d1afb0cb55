/*
 * Starts a package-installation script on a Tentacle with a bundled package supplied as a stream.
 * Handle opens a tracing activity linked to the message headers and delegates to
 * StartPackageInstallationScript. That method opens the package stream, builds a progress reporter
 * and a command over it, and starts the command through the at-most-once path of
 * ScriptCommandStarter. The Kubernetes variant follows the same steps but uses the at-least-once
 * path. The stream is disposed after the start call, on success or failure.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Tentacle.Client.Scripts.Models;
using ExecuteScriptCommandFactory =
    CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript.ExecuteScriptCommandFactory;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class StartPackageInstallationOnTentacle : IHandleSideEffect<StartPackageInstallationScriptSideEffect>
{
    private readonly DangerousProgressReporterFactory progressReporterFactory;
    private readonly StartScript.ScriptCommandStarter scriptCommandStarter;
    private readonly IBundledPackageStore bundledPackageStore;

    public StartPackageInstallationOnTentacle(DangerousProgressReporterFactory progressReporterFactory,
                                              StartScript.ScriptCommandStarter scriptCommandStarter,
                                              IBundledPackageStore bundledPackageStore)
    {
        this.progressReporterFactory = progressReporterFactory;
        this.scriptCommandStarter = scriptCommandStarter;
        this.bundledPackageStore = bundledPackageStore;
    }

    public async Task Handle(StartPackageInstallationScriptSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle StartPackageInstallationScriptSideEffect");
        
        await StartPackageInstallationScript(sideEffect, context, context.CancellationToken);
    }
    
    public async Task StartPackageInstallationScript(StartPackageInstallationScriptSideEffect sideEffect,
        IMessageHandlerContext context,
        CancellationToken cancellationToken)
    {

        // The task log, keyed by the correlation id's raw value, is handed both to the package
        // store and to the starter.
        var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
        var packageStream = bundledPackageStore.OpenPackageStream(
            sideEffect.DeploymentPackageVersion,
            taskLog,
            sideEffect.CompressionType);
        try
        {
            var progressReporter = progressReporterFactory.Create(sideEffect.TaskLogCorrelationId);
            var command = ExecuteScriptCommandFactory.Create(sideEffect, packageStream, progressReporter);
            // Choosing the at-most-once method is the main difference from
            // StartKubernetesPackageInstallationOnTentacle.
            await scriptCommandStarter.StartScriptCommandAtMostOnce(sideEffect, context, taskLog, command);
        }
        finally
        {
            // The null check covers a store result with no stream, and the asynchronous disposal
            // still runs when starting the script throws.
            if (packageStream is not null)
            {
                await packageStream.DisposeAsync();
            }
        }
    }
}
