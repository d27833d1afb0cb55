/*
 * Registers the ephemeral environment services with the Autofac container. The provision and
 * deprovision services and the precondition use InstancePerLifetimeScopeOnly, the runbook-complete
 * and deployment management services take Autofac's default lifetime of a new instance per
 * dependency, and the deprovisioning rule applicator uses the standard per-lifetime-scope
 * lifetime. The precondition is exposed only as ITaskPrecondition, and each analytics builder only
 * under its IBuildAnalyticsEvents mapping from a domain event to an analytics event, so consumers
 * resolve them through those interfaces rather than by concrete type.
 */
using Autofac;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Modules;
using Octopus.Core.Tasks;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class EphemeralEnvironmentModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<ProvisionEphemeralEnvironmentService>().AsSelf().InstancePerLifetimeScopeOnly();
        builder.RegisterType<DeprovisionEphemeralEnvironmentService>().AsSelf().InstancePerLifetimeScopeOnly();
        // No lifetime call here, so Autofac creates a new instance for each resolution.
        builder.RegisterType<EphemeralEnvironmentRunbookCompleteService>().AsSelf();
        // Resolved by its concrete type, which is how EphemeralEnvironmentPrecondition receives it
        // through its constructor.
        builder.RegisterType<EphemeralEnvironmentDeploymentManagementService>().AsSelf();
        builder.RegisterType<DeprovisionEphemeralEnvironmentForProjectService>().AsSelf().InstancePerLifetimeScopeOnly();
        // Registered only against ITaskPrecondition, so it is picked up wherever task
        // preconditions are resolved and cannot be resolved by its own type.
        builder.RegisterType<EphemeralEnvironmentPrecondition>().As<ITaskPrecondition>().InstancePerLifetimeScopeOnly();

        // Consumers must depend on IEphemeralEnvironmentCreator; a fresh creator is built for each
        // dependency.
        builder.RegisterType<EphemeralEnvironmentCreator>()
            .As<IEphemeralEnvironmentCreator>()
            .InstancePerDependency();

        // With no As call, this is resolvable only by its concrete type.
        builder.RegisterType<ParentEnvironmentCreator>()
            .InstancePerDependency();

        builder.RegisterType<AutomaticDeprovisioningRuleApplicator>()
            .InstancePerLifetimeScope();

        // Each builder below pairs one ephemeral environment domain event with its analytics event
        // type; adding an event needs a matching registration in this form.
        builder.RegisterType<ProjectProvisionedForEphemeralEnvironmentAnalyticsEventsBuilder>()
            .As<IBuildAnalyticsEvents<ProjectProvisionedForEphemeralEnvironmentEvent, ProjectProvisionedForEphemeralEnvironmentAnalyticsEvent>>()
            .InstancePerDependency();

        builder.RegisterType<ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEventBuilder>()
            .As<IBuildAnalyticsEvents<ProjectDeprovisionedForEphemeralEnvironmentEvent, ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEvent>>()
            .InstancePerDependency();

        builder.RegisterType<ProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEventsBuilder>()
            .As<IBuildAnalyticsEvents<ProjectProvisioningFailedForEphemeralEnvironmentEvent, ProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEvent>>()
            .InstancePerDependency();

        builder.RegisterType<ProjectDeprovisioningFailedForEphemeralEnvironmentAnalyticsEventsBuilder>()
            .As<IBuildAnalyticsEvents<ProjectDeprovisioningFailedForEphemeralEnvironmentEvent, Telemetry.Events.ProjectDeprovisioningFailedForEphemeralEnvironmentAnalyticsEvent>>()
            .InstancePerDependency();

        builder.RegisterType<Telemetry.Events.Builders.ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEventsBuilder>()
            .As<IBuildAnalyticsEvents<ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent, ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent>>()
            .InstancePerDependency();

        builder.RegisterType<ProjectProvisioningRetriedForEphemeralEnvironmentAnalyticsEventsBuilder>()
            .As<IBuildAnalyticsEvents<ProjectProvisioningRetriedForEphemeralEnvironmentEvent, ProjectProvisioningRetriedForEphemeralEnvironmentAnalyticsEvent>>()
            .InstancePerDependency();

        builder.RegisterType<ProjectDeprovisioningRetriedForEphemeralEnvironmentAnalyticsEventsBuilder>()
            .As<IBuildAnalyticsEvents<ProjectDeprovisioningRetriedForEphemeralEnvironmentEvent,
                ProjectDeprovisioningRetriedForEphemeralEnvironmentAnalyticsEvent>>()
            .InstancePerDependency();

        builder.RegisterType<Telemetry.Events.Builders.ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEventsBuilder>()
            .As<IBuildAnalyticsEvents<ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent,
                ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent>>()
            .InstancePerDependency();
    }
}
