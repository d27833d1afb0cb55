/*
 * Registers the machine feature's services with Autofac. Most are exposed only through an
 * interface, so consumers must resolve the interface rather than the class, while the two
 * deployment-target mappers are resolved by their own type.
 */
using Autofac;
using Octopus.Core.Features.MachinePolicies;
using Octopus.Core.Features.MachineRoles;
using Octopus.Core.Features.Machines.DeploymentTargets;
using Octopus.Core.Features.Machines.DeploymentTargets.Mapping;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Machines.MessageContracts;
using Octopus.Core.Features.Workers.Mapping;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Machines;
using Octopus.Core.Modules;

namespace Octopus.Core.Features.Machines
{
    public class MachinesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Resolved once per root scope, so every consumer in that container shares one policy
            // factory.
            builder.RegisterType<MachinePolicyFactory>().As<IMachinePolicyFactory>()
                .InstancePerRootLifetimeScope();

            // No lifetime is given, so Autofac's default applies and each resolution builds a new
            // instance. The same holds for every other registration here without a lifetime call.
            builder.RegisterType<ClusterTaskCapacityMachineBatcher>().As<IMachineBatcher>();
            builder.RegisterType<UpgradeableMachineRepository>().As<IUpgradeableMachineRepository>();

            // Registered AsSelf, so it is injected by its concrete type and no interface is
            // exposed for it.
            builder.RegisterType<MapFromCreateDeploymentTargetCommandToDeploymentTarget>()
                .AsSelf()
                .InstancePerLifetimeScopeOnly();

            builder.RegisterType<MapFromModifyDeploymentTargetFromCommandToDeploymentTarget>()
                .AsSelf()
                .InstancePerLifetimeScopeOnly();

            builder.RegisterType<CreateEndpointFromEndpointResource>().As<ICreateEndpointFromEndpointResource>();
            builder.RegisterType<CreateEndpointResourceFromEndpoint>().As<ICreateEndpointResourceFromEndpoint>();
            builder.RegisterType<CreateMachineResourceFromDeploymentTarget>().As<ICreateMachineResourceFromDeploymentTarget>();
            builder.RegisterType<CreateWorkerResourceFromWorker>().As<ICreateWorkerResourceFromWorker>();

            builder.RegisterType<MachineLocator>().As<IMachineLocator>();
            builder.RegisterType<LocateMachinesQuery>().As<ILocateMachinesQuery>();
            builder.RegisterType<TargetTagProvider>().As<ITargetTagProvider>();
            builder.RegisterType<TargetTagMapper>().As<ITargetTagMapper>();
        }
    }
}
