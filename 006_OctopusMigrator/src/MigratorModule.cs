/*
 * Registers every IImporter in this assembly under the interfaces it implements, plus one
 * ImportOrder instance shared across the whole container.
 */
using Autofac;
using Octopus.Migrator.DocumentImporters;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator
{
    class MigratorModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterAssemblyTypes(ThisAssembly)
                .AssignableTo<IImporter>()
                .AsImplementedInterfaces();

            builder.RegisterType<ImportOrder>().SingleInstance();
        }
    }
}
