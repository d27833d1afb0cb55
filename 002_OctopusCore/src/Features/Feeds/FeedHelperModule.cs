/*
 * Registers FeedUpdateHelper in the Autofac container.
 */
using Autofac;
using Octopus.Core.Features.Feeds.ModifyFeed;

namespace Octopus.Core.Features.Feeds;

public class FeedHelperModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        // Each lifetime scope gets one shared instance, resolved by its concrete type.
        builder.RegisterType<FeedUpdateHelper>().AsSelf().InstancePerLifetimeScope();
    }
}
