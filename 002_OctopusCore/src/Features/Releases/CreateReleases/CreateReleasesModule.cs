/*
 * Registers the release plan builder and channel version rule tester with Autofac, sharing one
 * instance of each within a lifetime scope.
 */
using Autofac;

namespace Octopus.Core.Features.Releases.CreateReleases;

public class CreateReleasesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ReleasePlanBuilder>().As<IReleasePlanBuilder>().InstancePerLifetimeScope();
        builder.RegisterType<ChannelVersionRuleTester>().As<IChannelVersionRuleTester>().InstancePerLifetimeScope();
    }
}
