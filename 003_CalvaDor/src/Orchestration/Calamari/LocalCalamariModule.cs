/*
 * Registers LocalCalamari with Autofac as one shared ILocalCalamari instance for the container.
 */
using Autofac;

namespace CalvaDor.Orchestration.Calamari
{
    public class LocalCalamariModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LocalCalamari>().As<ILocalCalamari>().SingleInstance();
        }
    }
}
