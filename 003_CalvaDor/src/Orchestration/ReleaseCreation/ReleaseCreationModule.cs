/*
 * Registers ReleaseCreationFactory as one shared instance for IReleaseCreationFactory.
 */
using Autofac;

namespace CalvaDor.Orchestration.ReleaseCreation
{
    public class ReleaseCreationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<ReleaseCreationFactory>().As<IReleaseCreationFactory>().SingleInstance();
        }
    }
}
