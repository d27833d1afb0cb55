/*
 * Registers CommunityActionTemplateInstaller with Autofac so that each resolve returns a new
 * instance, built from the scope it is resolved in.
 */
using Autofac;

namespace Octopus.Core.Features.CommunityActionTemplates
{
    public class CommunityActionTemplatesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<CommunityActionTemplateInstaller>().InstancePerDependency();
        }
    }
}
