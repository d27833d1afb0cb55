/*
 * Registers the six Git trigger service classes with Autofac, each resolvable only as its own
 * concrete type.
 */
using Autofac;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

public class GitTriggersModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        // Because AsSelf adds no interface registrations, consumers must request these classes
        // directly.
        builder.RegisterType<GitTriggerChangeEvaluator>().AsSelf();
        builder.RegisterType<GitTriggerReferenceResolver>().AsSelf();
        builder.RegisterType<GitTriggerReleaseCreator>().AsSelf();
        builder.RegisterType<GitTriggerLoader>().AsSelf();
        builder.RegisterType<GitTriggerExecutor>().AsSelf();
        builder.RegisterType<GitTriggerReleaseCoordinator>().AsSelf();
    }
}
