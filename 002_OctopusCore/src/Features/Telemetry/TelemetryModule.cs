/*
 * Registers the telemetry feature's services with an Autofac container. The registered services
 * are performance telemetry, collectors and telemetry services found by scanning types, string
 * anonymizers, telemetry configuration, and analytics event builders keyed by source message and
 * analytics event type. The four collector interfaces filled by scanning are then wrapped in
 * timing decorators. The scan skips those decorator types so that they are not registered as
 * collectors themselves. TelemetryServiceFactory relies on the scan registering each
 * ITelemetryService type as itself, because it resolves services by the concrete type that a
 * definition names.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Features.Telemetry.Collectors;
using Octopus.Core.Features.Telemetry.Collectors.Decorators;
using Octopus.Core.Features.Telemetry.Performance;
using Octopus.Core.Features.Telemetry.SnapshotTelemetry;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.Enhancers;
using Octopus.Core.Modules;
using Octopus.Core.ShouldNeverHappen;
using Octopus.Core.ShouldNeverHappen.Strategies;

namespace Octopus.Core.Features.Telemetry
{
    public class TelemetryModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Performance Telemetry
            if (PerformanceTelemetryCollectionEnvironmentVariable.IsDisabled)
            {
                // Only one IPerformanceTelemetry implementation is registered, chosen once when
                // Load runs, so the environment variable is read at container build time and later
                // changes do not affect a built container. Both branches carry the same metadata
                // and activation hook, so whichever instance is built is handed to
                // ThisShouldNeverHappen inside a TelemetryStrategy. Because the lifetime is per
                // root scope, that hook runs once per root scope rather than on every resolve.
                builder.RegisterType<NullPerformanceTelemetry>()
                    .As<IPerformanceTelemetry>()
                    .WithMetadata("octopus.AutoActivate", true)
                    .OnActivated(args => ThisShouldNeverHappen.AddStrategy(new TelemetryStrategy(args.Instance)))
                    .InstancePerRootLifetimeScope();
            }
            else
            {
                // Same registration shape as the disabled branch, so consumers cannot tell which
                // implementation they received except by its behaviour.
                builder.RegisterType<PerformanceTelemetry>()
                    .As<IPerformanceTelemetry>()
                    .WithMetadata("octopus.AutoActivate", true)
                    .OnActivated(args => ThisShouldNeverHappen.AddStrategy(new TelemetryStrategy(args.Instance)))
                    .InstancePerRootLifetimeScope();
            }

            // Generic types are filtered out, so a generic collector or service is never picked up
            // here. The checks are independent, so a type implementing several of these interfaces
            // gets one registration per interface it matches. Each collector check excludes its
            // timing decorator, because the decorator also implements the interface and would
            // otherwise be registered as a collector next to the ones it wraps. Telemetry services
            // are registered AsSelf rather than by interface, which is what lets
            // TelemetryServiceFactory resolve them by their concrete type.
            foreach (var type in AppDomainScanner.NonAbstractOctopusTypes.Where(t => !t.IsGenericType))
            {
                // Discover any system collectors
                if (type.IsAssignableTo<ISystemTelemetryCollector>() && type != typeof(TimedSystemTelemetryCollectorDecorator))
                    builder.RegisterType(type).As<ISystemTelemetryCollector>().InstancePerDependency();

                // Discover any system collectors
                if (type.IsAssignableTo<ISystemTelemetryCollectionCollector>() && type != typeof(TimedSystemTelemetryCollectionCollectorDecorator))
                    builder.RegisterType(type).As<ISystemTelemetryCollectionCollector>().InstancePerDependency();

                // Discover any space collectors
                if (type.IsAssignableTo<ISpaceTelemetryCollector>() && type != typeof(TimedSpaceTelemetryCollectorDecorator))
                    builder.RegisterType(type).As<ISpaceTelemetryCollector>().InstancePerDependency();

                // Discover any space collectors
                if (type.IsAssignableTo<ISpaceTelemetryCollectionCollector>() && type != typeof(TimedSpaceTelemetryCollectionCollectorDecorator))
                    builder.RegisterType(type).As<ISpaceTelemetryCollectionCollector>().InstancePerDependency();

                // Discover any snapshot telemetry collectors
                if (type.IsAssignableTo<ISnapshotTelemetryContributor>())
                    builder.RegisterType(type).As<ISnapshotTelemetryContributor>().InstancePerDependency();

                // Discover any telemetry service definitions
                if (type.IsAssignableTo<ITelemetryServiceDefinition>())
                    builder.RegisterType(type).As<ITelemetryServiceDefinition>().InstancePerDependency();

                // Discover any telemetry services
                if (type.IsAssignableTo<ITelemetryService>())
                    builder.RegisterType(type).AsSelf().InstancePerDependency();
            }

            // Per-dependency lifetime means each consumer gets its own factory bound to the
            // lifetime scope it was resolved from.
            builder.RegisterType<TelemetryServiceFactory>().As<ITelemetryServiceFactory>().InstancePerDependency();

            builder.RegisterType<EndUserIdGenerator>().As<IEndUserIdGenerator>().InstancePerDependency();

            builder.RegisterType<AmplitudeInstanceScopedStringAnonymizer>().As<IInstanceScopedStringAnonymizer>().InstancePerDependency();

            builder.RegisterType<AmplitudeStringAnonymizer>().As<IStringAnonymizer>().InstancePerDependency();

            // One debug configuration instance is shared per root scope, so any state it holds is
            // seen by every consumer in that root.
            builder.RegisterType<DebugBehaviouralTelemetryConfiguration>()
                .As<IDebugBehaviouralTelemetryConfiguration>()
                .InstancePerRootLifetimeScope();

            //This is here because the collectors are not Dependency scoped, they are transient services
            builder.RegisterType<SnapshotTelemetryConfiguration>()
                .As<ISnapshotTelemetryConfiguration>().InstancePerRootLifetimeScope();

            builder.RegisterType<AmplitudeAnalyticsService>()
                .As<IAmplitudeAnalyticsService>()
                .InstancePerDependency();

            // Each builder is registered under the closed IBuildAnalyticsEvents<source, analytics
            // event> pair it handles. DeploymentEvent appears with several different analytics
            // event types (here and further down), so those registrations do not replace one
            // another. Resolving a given pair yields the builder for that pair.
            builder.RegisterType<DeploymentCompletedEventsBuilder>().As<IBuildAnalyticsEvents<CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentEvent, DeploymentCompletedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<RunbookRunCompletedEventsBuilder>().As<IBuildAnalyticsEvents<Core.Features.Runbooks.MessageContracts.RunbookRunEventV2, Core.Features.Runbooks.Telemetry.RunbookRunCompletedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<ReleaseCreatedEventsBuilder>().As<IBuildAnalyticsEvents<Core.Resources.Releases.Events.ReleaseCreatedEventV2, ReleaseCreatedAnalyticsEvent>>()
                .InstancePerDependency();

            // The same builder type is exposed for both DeploymentActionEvent and
            // RunbookRunActionEvent, so deployments and runbook runs share the same logic.
            // Per-dependency lifetime gives each resolution a fresh instance whichever interface
            // is asked for.
            builder.RegisterType<KubernetesActionInvokedAnalyticsEventBuilder>()
                .As<IBuildAnalyticsEvents<CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionEvent, KubernetesActionInvokedAnalyticsEvent>>()
                .As<IBuildAnalyticsEvents<global::CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.RunbookRunActionEvent, KubernetesActionInvokedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<KubernetesObjectTypeAnalyticsEventBuilder>().As<IBuildAnalyticsEvents<CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionEvent, KubernetesObjectTypeAnalyticsEvent>>()
                .As<IBuildAnalyticsEvents<CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.RunbookRunActionEvent, KubernetesObjectTypeAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<KubernetesManifestsAnalyticsEventBuilder>().As<IBuildAnalyticsEvents<CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionEvent, KubernetesManifestsAnalyticsEvent>>()
                .As<IBuildAnalyticsEvents<CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.RunbookRunActionEvent, KubernetesManifestsAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<HelmActionInvokedAnalyticsEventBuilder>()
                .As<IBuildAnalyticsEvents<CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionEvent, HelmActionInvokedAnalyticsEvent>>()
                .As<IBuildAnalyticsEvents<global::CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.RunbookRunActionEvent, HelmActionInvokedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<DeploymentTargetCreatedAnalyticsEventsBuilder>().As<IBuildAnalyticsEvents<Core.Resources.Machines.Events.DeploymentTargetsCreatedEvent, DeploymentTargetCreatedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<DeploymentTargetDeletedAnalyticsEventsBuilder>().As<IBuildAnalyticsEvents<Core.Resources.Machines.Events.DeploymentTargetDeletedEvent, DeploymentTargetDeletedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<UploadS3BucketPackageContentHashUsageEventsBuilder>().As<IBuildAnalyticsEvents<CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentEvent, UploadS3BucketPackageOptionsUsageEvent>>()
                .InstancePerDependency();

            builder.RegisterType<StepDeploymentEventsBuilder>().As<IBuildAnalyticsEvents<CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentEvent, StepDeploymentEvent>>()
                .InstancePerDependency();

            // No lifetime is given, so Autofac's default of a new instance per dependency applies.
            // Both enhancers share the IEnhanceStepDeploymentEvent service, so a consumer asking
            // for a collection of that service receives both, while a single resolve gets the last
            // one registered.
            builder.RegisterType<ScriptOptionsUsageEventEnhancer>()
                .As<IEnhanceStepDeploymentEvent>();
            
            builder.RegisterType<GitRepositorySourceEventEnhancer>()
                .As<IEnhanceStepDeploymentEvent>();

            builder.RegisterType<SpaceAddedAnalyticsEventBuilder>().As<IBuildAnalyticsEvents<Core.Resources.Spaces.Events.SpaceAddedEvent, SpaceAddedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<ProjectTriggerCreatedEventsBuilder>().As<IBuildAnalyticsEvents<Core.Resources.Triggers.Events.ProjectTriggerCreatedEvent, ProjectTriggerCreatedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<ProjectTriggerModifiedEventsBuilder>().As<IBuildAnalyticsEvents<Core.Resources.Triggers.Events.ProjectTriggerModifiedEvent, ProjectTriggerModifiedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<TenantIsDisabledChangedAnalyticsEventsBuilder>().As<IBuildAnalyticsEvents<Core.Features.Tenants.MessageContracts.TenantIsDisabledChangedEvent, TenantIsDisabledChangedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<ProjectIsDisabledChangedAnalyticsEventsBuilder>().As<IBuildAnalyticsEvents<Core.Features.Projects.MessageContracts.ProjectIsDisabledChangedEvent, ProjectIsDisabledChangedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<MachineIsDisabledChangedAnalyticsEventsBuilder>().As<IBuildAnalyticsEvents<Core.Features.Machines.MessageContracts.MachineIsDisabledChangedEvent, MachineIsDisabledChangedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<ArgoCDActionInvokedAnalyticsEventBuilder>()
                .As<IBuildAnalyticsEvents<CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionEvent, ArgoCDActionInvokedAnalyticsEvent>>()
                .As<IBuildAnalyticsEvents<global::CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.RunbookRunActionEvent, ArgoCDActionInvokedAnalyticsEvent>>()
                .InstancePerDependency();

            // Registered as its own type, so consumers depend on this concrete class rather than
            // on an interface.
            builder.RegisterType<ArgoCDActionInvokedAnalyticsEventDataSource>().As<ArgoCDActionInvokedAnalyticsEventDataSource>().InstancePerDependency();

            // Each decorator wraps every registration of its collector interface, including all
            // the scanned collectors above. Anyone resolving a collector therefore receives it
            // inside the timing decorator rather than the bare collector.
            builder.RegisterDecorator<TimedSystemTelemetryCollectorDecorator, ISystemTelemetryCollector>();
            builder.RegisterDecorator<TimedSystemTelemetryCollectionCollectorDecorator, ISystemTelemetryCollectionCollector>();
            builder.RegisterDecorator<TimedSpaceTelemetryCollectorDecorator, ISpaceTelemetryCollector>();
            builder.RegisterDecorator<TimedSpaceTelemetryCollectionCollectorDecorator, ISpaceTelemetryCollectionCollector>();
            // Default per-dependency lifetime, as no lifetime is specified.
            builder.RegisterType<TimedCollectorExecutor>().As<ITimedCollectorExecutor>();

            builder.RegisterType<WorkerCreatedAnalyticsEventBuilder>().As<IBuildAnalyticsEvents<Core.Features.Machines.DeploymentTargets.MessageContracts.MachineCreatedEventV2, WorkerCreatedAnalyticsEvent>>()
                .InstancePerDependency();

            builder.RegisterType<Core.Features.Runbooks.Telemetry.RunbookTelemetryService>().As<Core.Features.Runbooks.Telemetry.IRunbookTelemetryService>().InstancePerLifetimeScopeOnly();
        }
    }

    /// <summary>
    /// Turns an ITelemetryServiceDefinition into a live service by resolving the definition's
    /// ServiceType from the container.
    /// </summary>
    class TelemetryServiceFactory : ITelemetryServiceFactory
    {
        /// <summary>
        /// The scope captured at construction is the one the factory was resolved from, so created
        /// services get their dependencies from that scope.
        /// </summary>
        readonly ILifetimeScope scope;

        public TelemetryServiceFactory(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        public ITelemetryService CreateService(ITelemetryServiceDefinition definition)
        {
            // If ServiceType is not registered, Autofac's Resolve throws. If it resolves to
            // something that does not implement ITelemetryService, the cast throws
            // InvalidCastException. Types found by the scan are registered as themselves, so they
            // satisfy both conditions.
            return (ITelemetryService) scope.Resolve(definition.ServiceType);
        }
    }
}
