/*
 * Starts a Kubernetes package-installation script on a Tentacle with a bundled package supplied as
 * a stream. Handle opens a tracing activity for the step and delegates to
 * StartPackageInstallationScript. That method opens the package stream, builds a progress reporter
 * and an execute-script command around that stream, and hands the command to the at-least-once
 * path of ScriptCommandStarter. The stream is disposed only after that call finishes, whether it
 * succeeds or throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Tentacle.Client.Scripts.Models;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class StartKubernetesPackageInstallationOnTentacle : IHandleSideEffect<StartKubernetesPackageInstallationScriptSideEffect>
{
    private readonly DangerousProgressReporterFactory progressReporterFactory;
    private readonly ScriptCommandStarter scriptCommandStarter;
    private readonly IBundledPackageStore bundledPackageStore;

    public StartKubernetesPackageInstallationOnTentacle(DangerousProgressReporterFactory progressReporterFactory,
        ScriptCommandStarter scriptCommandStarter,
        IBundledPackageStore bundledPackageStore)
    {
        this.progressReporterFactory = progressReporterFactory;
        this.scriptCommandStarter = scriptCommandStarter;
        this.bundledPackageStore = bundledPackageStore;
    }

    public async Task Handle(StartKubernetesPackageInstallationScriptSideEffect sideEffect, IMessageHandlerContext context)
    { 
        using var activity = IntegrationsTracing.BeginTracingStepExecutionHandlerMethod(sideEffect, sideEffect.ProcessExecutionId, sideEffect.StepExecutionId, context);
        
        await StartPackageInstallationScript(sideEffect, context, context.CancellationToken);
    }
    
    /// <summary>
    /// Public, so it can also be called without the tracing activity that Handle opens.
    /// </summary>
    public async Task StartPackageInstallationScript(StartKubernetesPackageInstallationScriptSideEffect sideEffect,
        IMessageHandlerContext context,
        CancellationToken cancellationToken)
    {
        var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
        // Opened before the try, so if opening throws there is nothing to dispose yet; the later
        // null check lets the store return no stream.
        var packageStream = bundledPackageStore.OpenPackageStream(
            sideEffect.DeploymentPackageVersion,
            taskLog,
            sideEffect.CompressionType);
        try
        {
            var progressReporter = progressReporterFactory.Create(sideEffect.TaskLogCorrelationId);
            var command = ExecuteScriptCommandFactory.Create(sideEffect, packageStream, progressReporter);
            // The command is built over packageStream, so disposal has to wait until this await
            // completes.
            await scriptCommandStarter.StartScriptCommandAtLeastOnce(sideEffect, context, taskLog, command);
        }
        finally
        {
            if (packageStream is not null)
            {
                await packageStream.DisposeAsync();
            }
        }
    }
}
