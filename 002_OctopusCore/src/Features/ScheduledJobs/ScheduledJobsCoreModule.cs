/*
 * Autofac module that registers the scheduling services. These are the scheduler, the two job
 * coordinators, the job runner and its telemetry decorator, the next-run-time calculator and the
 * random constant, each shared within the root lifetime scope. It also registers every job type
 * found by assembly scanning, plus the server task cleaner.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Util;

namespace Octopus.Core.Features.ScheduledJobs
{
    public class ScheduledJobsCoreModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Skips every registration when ModuleGuard.Add returns false for this builder and
            // module.
            if (!ModuleGuard.Add(builder, this)) return;
            base.Load(builder);

            builder.RegisterType<Scheduler>().AsSelf().AsImplementedInterfaces().InstancePerRootLifetimeScope();

            builder.RegisterType<OnePerClusterJobCoordinator>().As<IOnePerClusterJobCoordinator>().InstancePerRootLifetimeScope();
            builder.RegisterType<OnEveryNodeJobCoordinator>().As<IOnEveryNodeJobCoordinator>().InstancePerRootLifetimeScope();

            // JobRunner is also registered as itself, so resolving the concrete type directly
            // bypasses the decorator below.
            builder.RegisterType<JobRunner>().AsSelf().As<IJobRunner>().InstancePerRootLifetimeScope();
            // Resolving IJobRunner yields JobRunnerTelemetryDecorator wrapping the registered
            // JobRunner.
            builder.RegisterDecorator<JobRunnerTelemetryDecorator, IJobRunner>();

            builder.RegisterType<NextRunTimeCalculator>().As<INextRunTimeCalculator>().InstancePerRootLifetimeScope();

            builder.RegisterType<RandomConstant>().As<IRandomConstant>().InstancePerRootLifetimeScope();

            // Each scanned non-abstract type assignable to IEveryNodeJob gets a new instance per
            // resolve, with its own Type attached as "ConcreteType" metadata.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IEveryNodeJob>()).ToArray())
                .As<IEveryNodeJob>().AsSelf().InstancePerDependency()
                .WithMetadata("ConcreteType", type => type);

            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IOnePerClusterJob>()).ToArray())
                .As<IOnePerClusterJob>().AsSelf().InstancePerDependency()
                .WithMetadata("ConcreteType", type => type);

            // No lifetime is given here, so Autofac's default of one instance per dependency
            // applies.
            builder.RegisterType<ServerTaskCleaner>().As<IServerTaskCleaner>();
        }
    }
}
