/*
 * NServiceBus handlers that start scripts on Tentacles, one per side effect type. Each builds an
 * ExecuteScriptCommand with ExecuteScriptCommandFactory and hands it to ScriptCommandStarter,
 * together with a RemoteTaskLog keyed by the side effect's TaskLogCorrelationId. The Kubernetes
 * and plain script handlers start at least once. The at-most-once and package-installation
 * handlers start at most once. The package handler first opens the package stream: if that fails
 * it publishes the failure event itself and stops, and otherwise it keeps the stream open until
 * the start call returns.
 */
using System.IO;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Tentacle.Contracts;
using System;
using System.Threading;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Tentacle.Client.Scripts.Models.Builders;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle
{
    /// <summary>
    /// Runs on the low-DB-usage endpoint and traces through IntegrationsTracing instead of an
    /// activity linked from message headers.
    /// </summary>
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class StartKubernetesScriptSideEffectHandler : IHandleSideEffect<StartKubernetesScriptSideEffect>
    {
        readonly ScriptCommandStarter scriptCommandStarter;

        public StartKubernetesScriptSideEffectHandler(ScriptCommandStarter scriptCommandStarter)
        {
            this.scriptCommandStarter = scriptCommandStarter;
        }

        public async Task Handle(StartKubernetesScriptSideEffect sideEffect, IMessageHandlerContext context)
        {
            using var activity = IntegrationsTracing.BeginTracingStepExecutionHandlerMethod(sideEffect, sideEffect.ProcessExecutionId, sideEffect.StepExecutionId, context);

            // Every handler requires the side effect to carry a task log correlation id and reads
            // its Value directly.
            var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId!.Value);
            // The command is built before the starter is called and outside its try, so a factory
            // exception escapes Handle rather than becoming a failure event.
            await scriptCommandStarter.StartScriptCommandAtLeastOnce(sideEffect, context, taskLog, ExecuteScriptCommandFactory.Create(sideEffect));
        }
    }

    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class StartScriptSideEffectHandler : IHandleSideEffect<StartScriptSideEffect>
    {
        readonly ScriptCommandStarter scriptCommandStarter;

        public StartScriptSideEffectHandler(ScriptCommandStarter scriptCommandStarter)
        {
            this.scriptCommandStarter = scriptCommandStarter;
        }

        public async Task Handle(StartScriptSideEffect sideEffect, IMessageHandlerContext context)
        {
            // Starts a new activity linked to the one carried in the incoming message headers, for
            // tracing across the bus.
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders,
                "Handle StartScriptSideEffect");

            var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId!.Value);
            await scriptCommandStarter.StartScriptCommandAtLeastOnce(sideEffect, context, taskLog, ExecuteScriptCommandFactory.Create(sideEffect));
        }
    }

    /// <summary>
    /// Handles <see cref="StartScriptAtMostOnceSideEffect"/>.
    /// </summary>
    [Endpoint("AtMostOnceExecutionsEndpoint")]
    public class StartScriptAtMostOnceSideEffectHandler : IHandleMessages<StartScriptAtMostOnceSideEffect>
    {
        readonly ScriptCommandStarter scriptCommandStarter;

        public StartScriptAtMostOnceSideEffectHandler(ScriptCommandStarter scriptCommandStarter)
        {
            this.scriptCommandStarter = scriptCommandStarter;
        }

        /// <summary>
        /// Implements plain IHandleMessages rather than IHandleSideEffect and is routed to its own
        /// at-most-once endpoint.
        /// </summary>
        public async Task Handle(StartScriptAtMostOnceSideEffect sideEffect, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders,
                "Handle StartScriptAtMostOnceSideEffect");

            var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId!.Value);

            await scriptCommandStarter.StartScriptCommandAtMostOnce(sideEffect, context, taskLog, ExecuteScriptCommandFactory.Create(sideEffect));
        }
    }

    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class StartPackageInstallationScriptSideEffectHandler : IHandleSideEffect<StartPackageInstallationScriptSideEffect>
    {
        /// <summary>
        /// Creates the reporter that relays package upload progress into the task log identified by
        /// the correlation id.
        /// </summary>
        readonly DangerousProgressReporterFactory progressReporterFactory;
        readonly ScriptCommandStarter scriptCommandStarter;
        /// <summary>
        /// Source of the package bytes that are uploaded to the Tentacle.
        /// </summary>
        readonly IBundledPackageStore bundledPackageStore;
        readonly IClock clock;

        public StartPackageInstallationScriptSideEffectHandler(DangerousProgressReporterFactory progressReporterFactory,
            ScriptCommandStarter scriptCommandStarter,
            IBundledPackageStore bundledPackageStore,
            IClock clock)
        {
            this.progressReporterFactory = progressReporterFactory;
            this.scriptCommandStarter = scriptCommandStarter;
            this.bundledPackageStore = bundledPackageStore;
            this.clock = clock;
        }

        public async Task Handle(StartPackageInstallationScriptSideEffect sideEffect, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders,
                "Handle StartPackageInstallationScriptSideEffect");

            await StartPackageInstallationScript(sideEffect, context, context.CancellationToken);
        }

        /// <summary>
        /// Opens the package, builds an install command around its stream and starts it at most
        /// once.
        /// </summary>
        public async Task StartPackageInstallationScript(StartPackageInstallationScriptSideEffect sideEffect, IMessageHandlerContext context, CancellationToken cancellationToken)
        {
            var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId!.Value);

            Stream stream;

            // Opening the package is guarded so that a missing or unreadable package becomes a
            // failure event instead of an unhandled exception.
            try
            {
                stream = bundledPackageStore.OpenPackageStream(sideEffect.DeploymentPackageVersion, taskLog, sideEffect.CompressionType);
            }
            catch (Exception e)
            {
                await PublishScriptStartingFailedEvent(sideEffect, context, taskLog, KnownExecutionErrorDtoMapper.FromException(e));
                return;
            }

            // Disposal is deferred to the end of the method, so the stream stays open while the
            // starter sends the command that reads from it.
            await using var disposer = stream;

            var progressReporter = progressReporterFactory.Create(sideEffect.TaskLogCorrelationId);
            var executeScriptCommand = ExecuteScriptCommandFactory.Create(sideEffect, stream, progressReporter);

            await scriptCommandStarter.StartScriptCommandAtMostOnce(sideEffect, context, taskLog, executeScriptCommand);
        }

        /// <summary>
        /// Builds the same failure event as ScriptCommandStarter for errors that happen before a
        /// command exists.
        /// </summary>
        async Task PublishScriptStartingFailedEvent(IStartScriptOnTentacleSideEffect sideEffect, IMessageHandlerContext context, RemoteTaskLog taskLog, KnownExecutionErrorDto error)
        {
            var message = new ScriptStartingFailedServiceBusEvent(sideEffect.CalamariExecutionId,
                sideEffect.ScriptExecutionId,
                sideEffect.ProcessExecutionId,
                sideEffect.StepExecutionId!,
                sideEffect.MachineExecutionId!,
                sideEffect.ActionExecutionId,
                sideEffect.CalamariExecutionPhase,
                error,
                clock.GetCurrentInstant(),
                sideEffect.ActionId,
                sideEffect.DeploymentTargetOnBehalfOf,
                taskLog.FlushToDtos());

            await context.Publish(message);
        }
    }
}
