/*
 * Registers ReleaseCreationFactory with Autofac as IReleaseCreationFactory, so one instance is
 * shared within each lifetime scope.
 */
using Autofac;

namespace CalvaDor.Communications.Packages.ReleaseCreation
{
    public class ReleaseCreationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<ReleaseCreationFactory>()
                .As<IReleaseCreationFactory>()
                .InstancePerLifetimeScope();
        }
    }
}
