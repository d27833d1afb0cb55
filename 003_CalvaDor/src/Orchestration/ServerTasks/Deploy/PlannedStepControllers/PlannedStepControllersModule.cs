/*
 * Autofac module that wires up the step-planning services. It registers two action handler
 * resolvers under string keys that callers look up by index. Every concrete planned step
 * controller in this assembly is registered under its class name. It also maps helper and
 * sub-controller types to their interfaces.
 */
using System.Linq;
using Autofac;
using Octopus.Core.ExecutionsV2.ActionEvents;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Modules;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public class PlannedStepControllersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // These keys must match the literal strings used for the IIndex lookups, such as
            // "ProcessStepExecution" in MachineTasksForAllInTargetRoles and
            // TaskLogForActionAndTarget.
            builder.RegisterType<TargetDiscoveryActionHandlerResolver>()
                .Keyed<IActionHandlerResolver>("DeploymentTargetDiscoveryStepExecution");
            builder.RegisterType<ActionHandlerRegistryActionHandlerResolver>()
                .Keyed<IActionHandlerResolver>("ProcessStepExecution");

            // Keyed by type.Name, so a controller is found by its class name. Renaming a class
            // changes its key. InstancePerDependency gives a fresh controller on each resolve.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                                                  .Where(t => t.Assembly == ThisAssembly && t.IsAssignableTo<IPlannedStepController>()).ToArray())
                   .Keyed<IPlannedStepController>(type => type.Name)
                   .InstancePerDependency();

            builder.RegisterType<AcquirePackagesHelper>()
                   .AsSelf();
            builder.RegisterType<AcquisitionTaskPlanSubController>().As<IAcquisitionTaskPlanSubController>();
            builder.RegisterType<PackageAcquirerSubController>().As<IPackageAcquirerSubController>();
            // One factory per lifetime scope.
            builder.RegisterType<PlannedStepControllerFactory>()
                   .As<IPlannedStepControllerFactory>()
                   .InstancePerLifetimeScopeOnly();
            builder.RegisterType<ActionEventPublisher>();
            builder.RegisterType<DeploymentTargetForAction>().As<IDeploymentTargetForAction>();
            builder.RegisterType<MachineSelectionResolver>().As<IMachineSelectionResolver>();
            builder.RegisterType<MachineTasksForAllInTargetRoles>().As<IMachineTasksForAllInTargetRoles>();
            builder.RegisterType<TargetManifestResolver>().As<ITargetManifestResolver>();
            builder.RegisterType<TaskLogForActionAndTarget>().As<ITaskLogForActionAndTarget>();
            builder.RegisterType<WorkerNameResolver>().As<IWorkerNameResolver>();
            // A new helper is created for each dependency that asks for it.
            builder.RegisterType<ReleasePackageLocksHelper>()
                   .AsSelf()
                   .InstancePerDependency();
        }
    }
}
