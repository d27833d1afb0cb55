/*
 * Registers the maintenance-operation services with the Autofac container, choosing a lifetime for
 * each. The configuration, the cancellation token source repository and the hosted rebuild service
 * get one instance per root scope, and the token factory gets one per lifetime scope. The rebuild
 * processor and index repository get a new instance per resolution.
 */
using Autofac;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Core.Model.MaintenanceOperations.Cancellation;

namespace Octopus.Core.Features.MaintenanceOperations
{
    public class MaintenanceOperationsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<SqlIndexRebuildProcessor>().As<ISqlIndexRebuildProcessor>();
            builder.RegisterType<IndexesToRebuildRepository>().As<IIndexesToRebuildRepository>();
            builder.RegisterType<IndexMaintenanceConfiguration>().As<IIndexMaintenanceConfiguration>().InstancePerRootLifetimeScope();
            builder.RegisterType<DatabaseMaintenanceCancellationTokenSourceRepository>().As<IDatabaseMaintenanceCancellationTokenSourceRepository>().InstancePerRootLifetimeScope();
            builder.RegisterType<DatabaseMaintenanceCancellationTokenFactory>().As<IDatabaseMaintenanceCancellationTokenFactory>().InstancePerLifetimeScope();
            builder.RegisterType<SqlRebuildIndexService>().As<IOctopusHostedService>().InstancePerRootLifetimeScope();
        }
    }
}
