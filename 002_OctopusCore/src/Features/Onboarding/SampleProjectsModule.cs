/*
 * Registers the sample-project services with Autofac. The runbook creator gets a new instance on
 * every resolve, and the other three services get one instance per lifetime scope.
 */
using Autofac;

namespace Octopus.Core.Features.Onboarding
{
    public class SampleProjectsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SampleProjectService>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<SampleProjectRunbookCreator>().AsSelf().InstancePerDependency();
            builder.RegisterType<SampleProjectHistoricalLogCreationService>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<SampleProjectLifecycleService>().AsSelf().InstancePerLifetimeScope();
        }
    }
}
