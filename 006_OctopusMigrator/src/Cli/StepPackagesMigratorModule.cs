/*
 * Autofac module that loads the core step package registrations, then registers the migrator's
 * tool store, handler registry, input serializer and incompatible-package handler, and finally the
 * memory cache module.
 */
using Autofac;
using Octopus.Core;
using Octopus.Core.Model.Projects;
using Octopus.Core.Repositories.MemoryCache;
using Octopus.Core.StepPackages;
using Octopus.Core.StepPackages.Compatibility;

namespace Octopus.Migrator.Cli
{
    class StepPackagesMigratorModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterModule<StepPackagesCoreModule>();

            // Registered after StepPackagesCoreModule so that, under Autofac's
            // last-registration-wins default, these replace any matching services it registers.
            // With no explicit lifetime, each resolution of the tool store and the registry is a
            // new instance, each registry with its own handler list.
            builder.RegisterType<StepFrameworkToolStoreForMigrator>().As<IStepFrameworkToolStore>();
            builder.RegisterType<StepPackageActionHandlerRegistryForMigrator>().As<IStepPackageActionHandlerRegistry>();
            builder.RegisterType<MigratorStepPackageInputsJsonSerializer>().As<IStepPackageInputsJsonSerializer>().InstancePerDependency();
            builder.RegisterType<MigratorIncompatibleStepPackagesHandler>().As<IIncompatibleStepPackagesHandler>().InstancePerDependency();

            builder.RegisterModule<MemoryCacheModule>();
        }
    }
}
