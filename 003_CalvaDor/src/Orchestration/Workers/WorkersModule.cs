/*
 * Registers the worker-leasing services with Autofac, choosing a lifetime for each. Factories, the
 * releaser, the built-in-worker check and the dynamic-worker services are shared within a lifetime
 * scope. WorkerLeaserExecutor and WorkerLeaserService use Autofac's default of a new instance per
 * dependency, so each service instance loads its own pool cache.
 */
using Autofac;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Infrastructure.AssemblyScanning;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

namespace CalvaDor.Orchestration.Workers
{
    public class WorkersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WorkerLeaserFactory>()
                .As<IWorkerLeaserFactory>()
                .InstancePerLifetimeScope();

            builder.RegisterType<WorkerLeaserExecutor>()
                .As<IWorkerLeaserExecutor>();

            builder.RegisterType<WorkerReleaser>()
                .As<IWorkerReleaser>()
                .InstancePerLifetimeScope();

            builder.RegisterType<WorkerLeaserExecutorFactory>()
                .As<IWorkerLeaserExecutorFactory>()
                .InstancePerLifetimeScope();
            
            // One registration serves both interfaces, but with the default lifetime each
            // resolution still creates a separate instance.
            builder.RegisterType<WorkerLeaserService>()
                .As<IWorkerLeaserService>()
                .As<IWorkerPoolsProvider>();

            builder.RegisterType<WouldLeaseBuiltInWorkerV1>()
                .As<IWouldLeaseBuiltInWorker>()
                .InstancePerLifetimeScope();

            // Registers every non-abstract IWorkerLeaser from this assembly, both as itself and as
            // the interface. A new instance is created per resolution, which gives each pool's
            // factory call its own leaser.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.Assembly == typeof(WorkersModule).Assembly && t.IsAssignableTo<IWorkerLeaser>()).ToArray())
                .AsSelf()
                .As<IWorkerLeaser>()
                .InstancePerDependency();

            builder
                .RegisterType<DynamicWorkerClientFactory>()
                .As<IDynamicWorkerClientFactory>()
                .InstancePerLifetimeScope();

            builder.RegisterType<DynamicWorkerTypeService>()
                .As<IDynamicWorkerTypeService>()
                .InstancePerLifetimeScope();
        }
    }
}
