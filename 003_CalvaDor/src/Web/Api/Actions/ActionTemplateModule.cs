/*
 * Registers the community template installer so each resolution gets a new instance.
 */
using Autofac;

namespace CalvaDor.Web.Api.Actions
{
    public class ActionTemplateModule: Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<CommunityActionTemplateInstaller>().InstancePerDependency();
        }
    }
}
