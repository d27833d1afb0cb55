/*
 * Autofac module that registers LegacyOctopusImporter as ILegacyOctopusImporter, creating a new
 * instance on every resolution.
 */
using Autofac;

namespace CalvaDor.Legacy
{
    public class LegacyModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<LegacyOctopusImporter>()
                .As<ILegacyOctopusImporter>()
                .InstancePerDependency();
        }
    }
}
