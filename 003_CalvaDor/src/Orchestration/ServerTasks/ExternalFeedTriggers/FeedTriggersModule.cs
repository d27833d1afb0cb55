/*
 * Registers the external feed trigger services with Autofac: the package reference evaluator
 * behind its interface, and the executor, release creator, coordinator, details loader, version
 * fetcher and task log factory as their own types.
 */
using Autofac;
using CalvaDor.Orchestration.Logging.ProjectTrigger;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

public class FeedTriggersModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<PackageReferenceEvaluator>().As<IPackageReferenceEvaluator>();

        builder.RegisterType<FeedTriggerExecutor>().AsSelf();
        builder.RegisterType<FeedTriggerReleaseCreator>().AsSelf();
        builder.RegisterType<FeedTriggerReleaseCreationCoordinator>().AsSelf();
        builder.RegisterType<FeedTriggerDetailsLoader>().AsSelf();
        builder.RegisterType<PackageVersionFetcher>().AsSelf();

        builder.RegisterType<TriggerTaskLogFactory>().AsSelf();
    }
}
