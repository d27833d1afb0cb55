/*
 * Autofac module registering Migrator as IMigrator, with one shared instance for the container's
 * lifetime.
 */
using Autofac;

namespace Octopus.Core.Migrations
{
    public class MigrationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<Migrator>().As<IMigrator>().SingleInstance();
        }
    }
}
