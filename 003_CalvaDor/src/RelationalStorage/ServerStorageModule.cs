/*
 * Registers OctopusRelationalStore with Autofac as IOctopusRelationalStore, creating a fresh
 * instance each time one is resolved.
 */
using Autofac;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.RelationalStorage
{
    public class ServerStorageModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<OctopusRelationalStore>()
                .As<IOctopusRelationalStore>()
                .InstancePerDependency();
        }
    }
}
