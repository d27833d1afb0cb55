/*
 * Receives StartSshPackageInstallationScriptSideEffect messages and runs each one to completion
 * inside the handler call. Dependencies injected once go, with the message and its context, into a
 * new ExecuteSshPackageInstallationLongRunningTask per message, since that task holds per-run
 * logs, output and result. That task publishes script failures as events instead of throwing them
 * from Handle.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Serilog;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.Ssh;

[Endpoint("LongRunningNetworkBoundAtMostOnceEndpoint")]
public class StartSshPackageInstallationScriptSideEffectHandler : IHandleMessages<StartSshPackageInstallationScriptSideEffect>
{
    private readonly ILogger logger;
    private readonly IClock clock;
    private readonly IBundledPackageStore bundledPackageStore;
    private readonly DangerousProgressReporterFactory progressReporterFactory;
    private readonly IExecutionTargetFactory executionTargetFactory;

    public StartSshPackageInstallationScriptSideEffectHandler(
        ILogger logger,
        IClock clock,
        IBundledPackageStore bundledPackageStore,
        DangerousProgressReporterFactory progressReporterFactory,
        IExecutionTargetFactory executionTargetFactory)
    {
        this.logger = logger;
        this.clock = clock;
        this.bundledPackageStore = bundledPackageStore;
        this.progressReporterFactory = progressReporterFactory;
        this.executionTargetFactory = executionTargetFactory;
    }

    public async Task Handle(StartSshPackageInstallationScriptSideEffect sideEffect, IMessageHandlerContext context)
    {
        // Links the activity to the incoming message headers; because it is declared with using,
        // it spans the whole run.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle StartSshPackageInstallationScriptSideEffect");

        // A fresh task per message keeps one run's buffered output, logs and result apart from
        // another's.
        var executionTask = new ExecuteSshPackageInstallationLongRunningTask(
            sideEffect,
            logger,
            clock,
            bundledPackageStore,
            progressReporterFactory,
            executionTargetFactory,
            context);
        // Awaiting keeps the message in progress until the script finishes;
        // context.CancellationToken stops both the script and its progress loop.
        await executionTask.Run(context.CancellationToken);
    }
}
