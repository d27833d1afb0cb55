/*
 * Starts a package installation script on a Kubernetes target by streaming a bundled package into
 * a script command. Handle opens a tracing scope and delegates to StartPackageInstallationScript.
 * That method opens the package, creates a progress reporter, builds the command and passes it to
 * the script command starter, using one task log throughout.
 */
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class
    StartKubernetesPackageInstallationScriptSideEffectHandler : IHandleSideEffect<
        StartKubernetesPackageInstallationScriptSideEffect>
{
    readonly DangerousProgressReporterFactory progressReporterFactory;
    readonly ScriptCommandStarter scriptCommandStarter;
    readonly IBundledPackageStore bundledPackageStore;

    public StartKubernetesPackageInstallationScriptSideEffectHandler(DangerousProgressReporterFactory progressReporterFactory, ScriptCommandStarter scriptCommandStarter, IBundledPackageStore bundledPackageStore)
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

    public async Task StartPackageInstallationScript(StartKubernetesPackageInstallationScriptSideEffect sideEffect, IMessageHandlerContext context, CancellationToken cancellationToken)
    {
        var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
        // Disposed when this method returns, so all use of the package stream has to finish within
        // StartScriptCommandAtLeastOnce. The package is opened with the side effect's compression
        // type, and any log entries go to the task log.
        await using var packageStream = bundledPackageStore.OpenPackageStream(
            sideEffect.DeploymentPackageVersion,
            taskLog,
            sideEffect.CompressionType);

        // The reporter uses the same correlation id as the task log above.
        var progressReporter = progressReporterFactory.Create(sideEffect.TaskLogCorrelationId);

        var command = ExecuteScriptCommandFactory.Create(sideEffect, packageStream, progressReporter);

        // The same task log is passed on, so entries written while starting the command join those
        // written while opening the package.
        await scriptCommandStarter.StartScriptCommandAtLeastOnce(sideEffect, context, taskLog, command);
    }
}
