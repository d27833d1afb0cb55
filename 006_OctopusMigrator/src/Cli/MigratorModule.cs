/*
 * Autofac module that wires the migrator's container. It scans for importers and validators, binds
 * command-line and null implementations of core services, and pulls in the document store, slug
 * and step package modules.
 */
using Autofac;
using FluentValidation;
using Octopus.Core.Validation;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Features.Telemetry.Performance;
using NullPerformanceTelemetry = Octopus.Migrator.Cli.Plumbing.NullPerformanceTelemetry;
using Octopus.Core.Security;
using Octopus.Migrator.Cli.Plumbing;
using Octopus.Migrator.DocumentImporters;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Configuration.EnvironmentVariableMappings;

namespace Octopus.Migrator.Cli
{
    class MigratorModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // Every concrete IImporter in that assembly is exposed under each interface it
            // implements, and its public settable properties are filled from the container after
            // construction.
            builder.RegisterAssemblyTypes(typeof(IImporter).Assembly).AssignableTo<IImporter>().AsImplementedInterfaces().PropertiesAutowired();
            // The importers' validators are resolved by their own type (FluentValidationModule registers them by interface).
            builder.RegisterAssemblyTypes(typeof(IDocumentValidator<>).Assembly).AssignableTo<IValidator>().AsSelf();

            // InstancePerRootLifetimeScope gives one shared instance per root container, so
            // everything resolving ImportOrder from it sees the same object.
            builder.RegisterType<ImportOrder>().InstancePerRootLifetimeScope();

            builder.RegisterType<CommandLineOctopusPrincipalProvider>().As<IOctopusPrincipalProvider>().InstancePerRootLifetimeScope();
            builder.RegisterType<CommandLineAutomationContext>().As<IAutomationContext>().InstancePerRootLifetimeScope();
            builder.RegisterType<IsExportedVersionCompatible>().As<IIsExportedVersionCompatible>().InstancePerRootLifetimeScope();

            // No lifetime is given here, so Autofac's default applies and each resolution gets a
            // new instance.
            builder.RegisterType<NullEnvironmentVariablesToConfigItems>().As<IMapEnvironmentValuesToConfigItems>();

            builder.RegisterType<NullPerformanceTelemetry>().As<IPerformanceTelemetry>().InstancePerRootLifetimeScope();

            builder.RegisterModule<MigratorDocumentStoresModule>();
            builder.RegisterModule<MigratorSlugModule>();
            builder.RegisterModule<StepPackagesMigratorModule>();
        }
    }
}
