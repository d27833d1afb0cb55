/*
 * Autofac module that wires up registries for control, variable, deployment-target and account
 * types, the type providers behind them, and account, endpoint and storage services. Providers are
 * found by scanning this assembly for concrete implementations, so a new provider class is picked
 * up without its own registration line. Most registrations get one instance per root lifetime
 * scope. CreateAccountResourceFromAccount and EndpointService use Autofac's default of a new
 * instance per resolve, and AccountUsageService gets one per lifetime scope.
 */
using System.Linq;
using Autofac;
using Autofac.Core;
using Octopus.Core.Accounts;
using Octopus.Core.Features.Accounts;
using Octopus.Core.Features.Accounts.Mapping;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Variables.Special;
using CalvaDor.Extensibility.Sashimi.Azure.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Startup
{
    public class SashimiModule : Module
    {
        /// <summary>
        /// Extra modules exposed for callers to register; Load itself does not add them.
        /// </summary>
        public static readonly IModule[] Extensions = { new AzureAccountModule() };

        protected override void Load(ContainerBuilder builder)
        {
            // Every non-abstract type in this assembly that is assignable to
            // IDeploymentTargetTypeProvider is registered under that interface, so consumers can
            // resolve all of them as a collection.
            builder.RegisterTypes(ThisAssembly.GetTypes()
                    .Where(type => !type.IsAbstract && type.IsAssignableTo<IDeploymentTargetTypeProvider>())
                    .ToArray()
                )
                // This type is registered separately
                .Except<StepPackageDeploymentTargetTypeProvider>()
                .As<IDeploymentTargetTypeProvider>()
                .InstancePerRootLifetimeScope();
            // singleton (explicitly register to ensure typed registration)
            builder.RegisterType<ControlTypeRegistry>()
                .As<IControlTypeRegistry>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<VariableTypeRegistry>()
                .As<IVariableTypeRegistry>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<DeploymentTargetTypeRegistry>()
                .As<IDeploymentTargetTypeRegistry>()
                .InstancePerRootLifetimeScope();
            // singleton as self (no interface, explicitly register to ensure concrete registration)
            builder.RegisterType<SpecialVariableCollector>()
                .InstancePerRootLifetimeScope();
            // Same assembly scan as for deployment targets, but for account type providers and
            // with no exclusions.
            builder.RegisterTypes(ThisAssembly.GetTypes()
                    .Where(type => !type.IsAbstract && type.IsAssignableTo<IAccountTypeProvider>())
                    .ToArray()
                )
                .As<IAccountTypeProvider>()
                .InstancePerRootLifetimeScope();
            // Registered as its concrete type only, so consumers must depend on
            // AccountTypeRegistry itself.
            builder.RegisterType<AccountTypeRegistry>()
                .AsSelf()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<CreateAccountResourceFromAccount>()
                .As<ICreateAccountResourceFromAccount>();
            builder.RegisterType<AccountUsageService>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<EndpointService>().As<IEndpointService>();
            builder.RegisterType<SashimiRelationalStorageSerializationConvertersProvider>()
                .As<IRelationalStorageSerializationConvertersProvider>()
                .InstancePerRootLifetimeScope();
        }
    }
}
