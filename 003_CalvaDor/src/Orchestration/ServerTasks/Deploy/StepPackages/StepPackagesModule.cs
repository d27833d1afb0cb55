/*
 * Autofac module that wires up the step package services, most of them by interface, after first
 * loading the core step package module. The lifetimes matter here. The handler registry, the
 * package sender and the tool package reader are one per root scope, so their state is shared
 * across the whole container. Handlers and most helpers are built fresh for each resolution.
 * Replacement action mappers are found by scanning loaded types instead of being listed one by
 * one.
 */
using System.IO;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using Octopus.Core.StepPackages.Compatibility;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public class StepPackagesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterModule<StepPackagesCoreModule>();

        // Per-dependency, so each call of the factories that the registry uses builds a new
        // handler for its package.
        builder.RegisterType<StepPackageStepActionHandler>().AsSelf().InstancePerDependency();
        builder.RegisterType<StepPackageDeploymentTargetHealthCheckActionHandler>().AsSelf().InstancePerDependency();
        // One registry per root scope keeps handlers added at run time visible to every scope.
        builder.RegisterType<StepPackageActionHandlerRegistry>()
            .As<IStepPackageActionHandlerRegistry>()
            .InstancePerRootLifetimeScope();
        builder.RegisterType<StepPackageSender>()
            .As<IStepPackageSender>()
            .InstancePerRootLifetimeScope();

        // The tools folder is resolved beside the assembly that holds ToolsPackageStore; the
        // null-forgiving operator assumes that path has a directory.
        builder.Register(context => new ToolsPackageStore(
            Path.Combine(Path.GetDirectoryName(typeof(ToolsPackageStore).Assembly.FullLocalPath())!, "tools"),
            context.Resolve<ToolPackageReader>()))
            .AsSelf()
            .InstancePerLifetimeScope();

        builder.RegisterType<ToolPackageReader>().AsSelf().InstancePerRootLifetimeScope();

        builder.RegisterType<StepFrameworkToolStore>()
            .As<IStepFrameworkToolStore>()
            .InstancePerDependency();

        builder.RegisterType<StepPackageCreateDeploymentTargetOrchestrator>()
            .As<IActionCommandServiceMessageOrchestrator>()
            .InstancePerLifetimeScope();
        builder.RegisterType<StepPackageTargetInputVersionMigrator>()
            .As<IStepPackageTargetInputVersionMigrator>()
            .InstancePerLifetimeScope();

        builder.RegisterType<StepPackageInputsJsonSerializer>()
            .As<IStepPackageInputsJsonSerializer>()
            .InstancePerDependency();
        builder.RegisterType<StepPackageInputsResourceService>()
            .As<IStepPackageInputsResourceService>()
            .InstancePerDependency();
        builder.RegisterType<StepPackageInputsResourceJsonSerializer>()
            .As<IStepPackageInputsResourceJsonSerializer>()
            .InstancePerDependency();
        builder.RegisterType<PackageManipulationInstructionCoordinator>()
            .As<IPackageManipulationInstructionCoordinator>()
            .InstancePerDependency();
        // The three contributors share the InstructionContributor service, so a consumer asking
        // for all of them gets each one.
        builder.RegisterType<ExtractPackageInstructionContributor>()
            .As<InstructionContributor>()
            .InstancePerDependency();
        builder.RegisterType<SubstituteInFilesInstructionContributor>()
            .As<InstructionContributor>()
            .InstancePerDependency();
        builder.RegisterType<StructuredConfigVariablesInstructionContributor>()
            .As<InstructionContributor>()
            .InstancePerDependency();

        builder.RegisterType<ServerStartupIncompatibleStepPackagesHandler>()
            .As<IIncompatibleStepPackagesHandler>()
            .InstancePerDependency();

        // Registers every non-abstract scanned type assignable to the mapper interface, so a new
        // mapper needs no change here.
        builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes
                .Where(t => t.IsAssignableTo<IStepPackageReplacementActionMapper>()).ToArray())
            .As<IStepPackageReplacementActionMapper>()
            .InstancePerDependency();

        builder.RegisterType<StepPackageProcessTransformer>().As<IStepPackageProcessTransformer>()
            .InstancePerLifetimeScope();
    }
}
