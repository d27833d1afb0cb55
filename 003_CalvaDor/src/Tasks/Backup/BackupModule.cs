/*
 * Autofac module that registers the backup Exporter and Importer, each resolvable as its concrete
 * type and as every interface it implements.
 */
using Autofac;

namespace CalvaDor.Tasks.Backup
{
    public class BackupModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<Exporter>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<Importer>().AsSelf().AsImplementedInterfaces();
        }
    }
}
