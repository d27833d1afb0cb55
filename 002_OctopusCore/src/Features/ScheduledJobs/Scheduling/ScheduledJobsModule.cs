/*
 * Wires job scheduling into the Autofac container. Core scheduling services are registered against
 * their interfaces, the job runner gets a telemetry decorator, and scanned job types are
 * registered individually.
 */
using Autofac;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Util;
using Octopus.CoreUtilities;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public class ScheduledJobsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Registered as itself and as every interface it implements, so any of them resolves
            // it.
            builder.RegisterType<Scheduler>().AsSelf().AsImplementedInterfaces().InstancePerRootLifetimeScope();

            builder.RegisterType<OnePerClusterJobCoordinator>().As<IOnePerClusterJobCoordinator>().InstancePerRootLifetimeScope();
            builder.RegisterType<OnEveryNodeJobCoordinator>().As<IOnEveryNodeJobCoordinator>().InstancePerRootLifetimeScope();
            builder.RegisterType<JobRunner>().As<IJobRunner>().InstancePerRootLifetimeScope();
            // Resolving IJobRunner yields a JobRunnerTelemetryDecorator wrapping the JobRunner
            // registered above.
            builder.RegisterDecorator<JobRunnerTelemetryDecorator, IJobRunner>();

            builder.RegisterType<NextRunTimeCalculator>().As<INextRunTimeCalculator>().InstancePerRootLifetimeScope();

            builder.RegisterType<RandomConstant>().As<IRandomConstant>().InstancePerRootLifetimeScope();

            // Each non-abstract job type gets a new instance per resolve and carries its own Type
            // under the ConcreteType metadata key.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes)
                .Where(t => typeof(IEveryNodeJob).IsAssignableFrom(t))
                .As<IEveryNodeJob>()
                .AsSelf()
                .InstancePerDependency()
                .WithMetadata("ConcreteType", t => t);

            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes)
                .Where(t => typeof(IOnePerClusterJob).IsAssignableFrom(t))
                .As<IOnePerClusterJob>()
                .AsSelf()
                .InstancePerDependency()
                .WithMetadata("ConcreteType", t => t);

            // No lifetime is given, so Autofac's default of a new instance per dependency applies.
            builder.RegisterType<ServerTaskCleaner>().As<IServerTaskCleaner>();
        }
    }
}
