/*
 * Autofac module wiring the Git schema migration services: the manifest provider, plus a version
 * provider and migrator that are shared within each lifetime scope.
 */
using System.Linq;
using Autofac;
using Octopus.Ocl;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Infrastructure.AssemblyScanning;

namespace Octopus.Core.Git.Schema
{
    public class GitSchemaMigrationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<MigrationManifestProvider>().As<IMigrationManifestProvider>();
            builder.RegisterType<GitSchemaVersionProvider>().As<IGitSchemaVersionProvider>().InstancePerLifetimeScope();
            builder.RegisterType<GitSchemaMigrator>().As<IGitSchemaMigrator>().InstancePerLifetimeScope();

            // Every non-abstract, non-nested type from the assembly of IMigrationStep that
            // implements it is registered as an IMigrationStep.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.Assembly == typeof(IMigrationStep).Assembly && t.IsAssignableTo<IMigrationStep>() && !t.IsNested).ToArray()
            ).As<IMigrationStep>();
        }
    }
}
