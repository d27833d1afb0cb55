/*
 * Registers TrialRequester with Autofac, so each resolve of ITrialRequester yields a new instance.
 */
using Autofac;

namespace Octopus.Core.Features.Enterprise;

public class EnterpriseModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<TrialRequester>().As<ITrialRequester>();
    }
}
