/*
 * Registers handler-side services. One system-runner principal is shared by the whole container. A
 * SpacePartitionsDefinitionFactory exists once per lifetime scope. A SpacePartitionsDefinition is
 * rebuilt from that scope's factory on every resolve.
 */
using Autofac;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Users;
using Octopus.Core.Security;
using Octopus.Core.Spaces;

namespace Octopus.Core.ExecutionsV2.Infrastructure;

public class CoreConfiguredEndpointHandlerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder
            .Register<IOctopusPrincipalInternal>(c => c.Resolve<IUnScopedPrincipalFactory>().SystemRunner())
            .SingleInstance();

        builder.RegisterType<SpacePartitionsDefinitionFactory>().InstancePerLifetimeScope();

        builder.Register(ctx => ctx.Resolve<SpacePartitionsDefinitionFactory>().Build())
            .As<SpacePartitionsDefinition>()
            .InstancePerDependency();
    }
}
