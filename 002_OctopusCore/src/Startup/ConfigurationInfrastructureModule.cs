/*
 * Registers MetadataGenerator as IGenerateMetadata, so every resolution gets a new instance.
 */
using Autofac;
using CalvaDor.Extensibility.Metadata;

namespace Octopus.Core.Startup;

public class ConfigurationInfrastructureModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<MetadataGenerator>().As<IGenerateMetadata>().InstancePerDependency();
    }
}
