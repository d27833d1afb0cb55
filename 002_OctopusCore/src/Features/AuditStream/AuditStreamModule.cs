/*
 * Registers the audit stream configuration store with Autofac so each resolution of
 * IAuditStreamConfigurationStore gets a new AuditStreamConfigurationStore instance.
 */
using Autofac;
using Octopus.Core.Auditing.AuditStream;

namespace Octopus.Core.Features.AuditStream
{
    public class AuditStreamModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<AuditStreamConfigurationStore>().As<IAuditStreamConfigurationStore>()
                .InstancePerDependency();
        }
    }
}
