/*
 * Registers the execution engine's factories, side-effect handlers, stores, providers and
 * repositories into an Autofac container. Most get one instance per lifetime scope, so services
 * resolved in the same scope share them. The uptime and timeout providers live once in the root
 * scope, and several factories, handlers and repositories have no lifetime set, which gives a new
 * instance per resolve. The database context is produced from its provider inside each scope, so
 * that provider registration must stay alongside it. Types registered only AsSelf can be resolved
 * only by their concrete class.
 */
using Autofac;
using Octopus.Core.ExecutionsV2.OfflineDrop;
using Octopus.Core.Orchestration.ServerTasks.Rules.WhenAServerTaskIsStarted;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Integrations.Deletion;
using CalvaDor.ExecutionsV2.Integrations.Jira;
using CalvaDor.ExecutionsV2.Integrations.OfflineDrop;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.Integrations.Tentacle;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.ExecutionsV2.Persistence;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.GuidedFailure;
using CalvaDor.ExecutionsV2.V1InV2Services;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch;

namespace CalvaDor.ExecutionsV2
{
    public class ExecutionsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            
            builder.RegisterType<TentacleClientFactory>()
                .As<ITentacleClientFactory>()
                .InstancePerLifetimeScope();
            
            // Registered both as itself and as its interface, so within one scope both lookups
            // return the same instance.
            builder.RegisterType<ResilientProcessExecutionPropsFactory>()
                .AsSelf()
                .As<IResilientProcessExecutionPropsFactory>()
                .InstancePerLifetimeScope();
            
            // Resolvable only by concrete type and one per scope, so all consumers in a scope see
            // the same toggles object.
            builder.RegisterType<ExecutionFeatureToggles>()
                .AsSelf()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<ScriptStatusCheckBackoffStrategyFactory>()
                .As<IScriptStatusCheckBackoffStrategyFactory>()
                .InstancePerLifetimeScope();
        
            // The non-resilient factories fill interfaces distinct from the resilient factory's
            // interface above, so both families can be resolved side by side.
            builder.RegisterType<NonResilientProcessExecutionPropsFactory>()
                .As<INonResilientProcessExecutionPropsFactory>()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<NonResilientExecutionTaskControllerServicePropsFactory>()
                .As<IExecutionTaskControllerServicePropsFactory>()
                .InstancePerLifetimeScope();

            builder.RegisterType<NonResilientStepExecutionPropsFactory>()
                .As<IStepExecutionPropsFactory>()
                .InstancePerLifetimeScope();

            // No lifetime call, so Autofac's default applies and every resolve builds a fresh
            // factory.
            builder.RegisterType<NonResilientDelayExecutionFactory>()
                .As<IDelayExecutionFactory>();
            
            // Also per dependency by default, so each consumer gets its own slot processor
            // factory.
            builder.RegisterType<ParallelSlotProcessorFactory>()
                .As<IExecutionSlotProcessorFactory>();

            builder.RegisterType<ServiceBasedCommandExecutionFactory>()
                .AsSelf()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<ServiceBasedScriptOutputActionExecutionFactory>()
                .AsSelf()
                .InstancePerLifetimeScope();

            // The side-effect handlers are registered only as their own classes, so callers must
            // request the concrete type.
            builder.RegisterType<CheckScriptStatusSideEffectHandler>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<CleanUpTentacleWorkspaceSideEffectHandler>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<CompleteScriptSideEffectHandler>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<StartExecutionCommandFactory>()
                .AsSelf()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<ResumeExecutionCommandFactory>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<ScriptCommandStarter>()
                .AsSelf()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<ExecutionTargetFactory>()
                .As<IExecutionTargetFactory>()
                .InstancePerLifetimeScope();

            builder.RegisterType<WorkerLeaserForSideEffects>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<WorkerLeaserFactoryForSideEffects>()
                .AsSelf()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<DangerousProgressReporterFactory>()
                .AsSelf()
                .InstancePerLifetimeScope();

            // Three retention cleaners coexist, each resolvable only by its concrete type, with no
            // shared interface binding, so the consumer's constructor decides which one it gets.
            builder.RegisterType<NonResilientRetentionPolicyCleaner>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<RetentionPolicyCleaner>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<FROZEN_NonResilientRetentionPolicyCleaner>()
                .AsSelf()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<AdHocActionDispatcherRetentionPolicyCleaner>()
                .AsSelf()
                .InstancePerLifetimeScope();

            // Within a scope, the same instance is returned whether it is requested through
            // IOfflineDropOperationExecutor or as the concrete executor.
            builder.RegisterType<ServiceBasedOfflineDropOperationExecutor>()
                .As<IOfflineDropOperationExecutor>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<ServiceBasedCollectOfflineDropAsArtifactExecutor>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<OfflineDropArtifactStore>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<OfflineDropArtifactAttachmentStore>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<ProcessExecutionResponsivenessInfoProvider>()
                .As<IProcessExecutionResponsivenessInfoProvider>()
                .InstancePerLifetimeScope();

            // One instance lives in the root scope and is shared by every child scope, unlike the
            // per-scope services around it.
            builder.RegisterType<OctopusUptimeProvider>()
                .As<IOctopusUptimeProvider>()
                .InstancePerRootLifetimeScope();

            // Also root-scoped, so every scope sees the same timeout provider.
            builder.RegisterType<UnresponsiveExecutionTimeoutProvider>()
                .As<IUnresponsiveExecutionTimeoutProvider>()
                .InstancePerRootLifetimeScope();

            // Default lifetime, so each resolve builds a new deletion handler.
            builder.RegisterType<DeleteProcessExecutionSideEffectHandler>()
                .AsSelf();

            builder.RegisterType<PublishDeploymentToJiraServiceDeskCommandHandler>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<ExecutionsDbContextProvider>()
                .AsSelf()
                .InstancePerLifetimeScope();

            // Calls the provider's Get once per lifetime scope and reuses the result, registered
            // under the static type Get returns. It resolves the provider registered just above.
            builder.Register(c => c.Resolve<ExecutionsDbContextProvider>().Get())
                .AsSelf()
                .InstancePerLifetimeScope();
            
            // No lifetime is set, so each consumer gets its own repository instance.
            builder.RegisterType<FeedDtoRepository>()
                .As<IFeedDtoRepository>();
            
            builder.RegisterType<InterruptionDtoRepository>()
                .As<IInterruptionDtoRepository>();
            
            builder.RegisterType<IdempotentCalamariIntegrator>()
                .As<IIdempotentCalamariIntegrator>()
                .InstancePerLifetimeScope();
            
            // Explicitly per dependency, so a new mapper is created each time it is injected.
            builder.RegisterType<MapToKnownExecutionErrorDtoFromException>()
                .As<IMapToKnownExecutionErrorDtoFromException>()
                .InstancePerDependency();
            
            // Email Sending
            builder.RegisterType<EmailSendingService>()
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();
        }
    }
}
