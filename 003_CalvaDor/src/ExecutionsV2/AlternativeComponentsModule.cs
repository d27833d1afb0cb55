/*
 * Wires guidance, worker leasing, package locking, worker pool and task-name services into an
 * Autofac container when the module is loaded. Worker leases and the task name are shared
 * container-wide, while the other three get one instance per lifetime scope.
 */
using Autofac;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.GuidedFailure;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using CalvaDor.Orchestration.ServerTasks.TaskNaming;

namespace CalvaDor.ExecutionsV2
{
    public class AlternativeComponentsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ResilientGuidanceStub>()
                .As<IGuidance>()
                .InstancePerLifetimeScope();
            
            // SingleInstance means every scope resolves the same leases object rather than one of
            // its own.
            builder.RegisterType<WorkerLeases>()
                .As<IWorkerLeases>()
                .SingleInstance();
            
            builder.RegisterType<ReleasePackageLocksHelperFactory>()
                .As<IReleasePackageLocksHelperFactory>()
                .InstancePerLifetimeScope();
            
            // Any constructor asking for a TaskName receives this one shared value, "Deploy".
            builder.Register(_ => new TaskName("Deploy"))
                .SingleInstance();
            
            builder.RegisterType<WorkerPoolProvider>()
                .As<IWorkerPoolProvider>()
                .InstancePerLifetimeScope();
        }
    }
}
