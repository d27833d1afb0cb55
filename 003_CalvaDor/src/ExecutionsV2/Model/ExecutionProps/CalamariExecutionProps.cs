/*
 * Gathers into one immutable positional record what a Calamari execution needs: instance data,
 * process data, logging, service-message settings, feature toggles, target manifest and package
 * resolver factory.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record CalamariExecutionProps(
    OctopusInstanceData OctopusInstanceData,
    OctopusInstanceEnvironment OctopusInstanceEnvironment,
    ProcessStaticData ProcessStaticData,
    ITaskLogFactory TaskLogFactory,
    ServiceMessageProps ServiceMessageProps,
    ExecutionFeatureToggles ExecutionFeatureToggles,
    TargetManifest TargetManifest,
    IDeploymentPackageResolverFactory DeploymentPackageResolverFactory);
