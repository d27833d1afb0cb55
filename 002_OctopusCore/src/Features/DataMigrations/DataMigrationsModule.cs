/*
 * An Autofac module that registers this assembly's long-running data migrations under their closed
 * ILongRunningDataMigration interfaces, along with the migration executor and the task log encoder
 * and decoder.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Model.Logging;
using Octopus.Core.Orchestration.Logging;

namespace Octopus.Core.Features.DataMigrations
{
    public class DataMigrationsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Keeps non-abstract types from this assembly that implement a closed form of
            // ILongRunningDataMigration<>, such as a migration paired with its own state type.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                    .Where(t => t.Assembly == typeof(DataMigrationsModule).Assembly && t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ILongRunningDataMigration<>))).ToArray())
                .AsClosedTypesOf(typeof(ILongRunningDataMigration<>))
                .AsImplementedInterfaces();

            builder.RegisterType<MigrationExecutor>().As<IMigrationExecutor>();

            // The decoder and encoder are each shared as one instance per root lifetime scope.
            builder.RegisterType<TaskLogDecoder>().As<ITaskLogDecoder>().InstancePerRootLifetimeScope();

            builder.RegisterType<LogEncoder>().As<ILogEncoder>().InstancePerRootLifetimeScope();
        }
    }
}
