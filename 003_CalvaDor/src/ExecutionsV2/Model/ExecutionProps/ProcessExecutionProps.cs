/*
 * Groups what a process execution depends on: instance environment, task context, seams, read
 * models, feature toggles and a factory for resuming actions. The resilient data is optional, so
 * ProcessExecutionProps stores it as nullable and hands it out only through a throwing accessor,
 * and a caller that needs it fails at once when it was never supplied.
 * ResilientProcessExecutionProps and ResilientStepExecutionProps both carry ProcessStaticData,
 * which defers loading of the deprecation and proxy configuration until a consumer first asks for
 * it.
 */
using CalvaDor.ExecutionsV2.Services;
using System;
using Octopus.Core.Model.Deprecations;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public class ProcessExecutionProps
{
    /// <summary>
    /// Null when the constructor receives none; it is read only through
    /// GetResilientProcessExecutionPropsOrThrow.
    /// </summary>
    readonly ResilientProcessExecutionProps? resilientProcessExecutionProps;

    public ProcessExecutionProps(OctopusInstanceEnvironment octopusInstanceEnvironment, ITaskContext taskContext, Seams seams,
        ReadModels readModels, ExecutionFeatureToggles executionFeatureToggles, ResilientProcessExecutionProps? resilientProcessExecutionProps,
        IActionResumptionExecutionFactory actionResumptionExecutionFactory)
    {
        this.resilientProcessExecutionProps = resilientProcessExecutionProps;
        OctopusInstanceEnvironment = octopusInstanceEnvironment;
        TaskContext = taskContext;
        Seams = seams;
        ReadModels = readModels;
        ExecutionFeatureToggles = executionFeatureToggles;
        ActionResumptionExecutionFactory = actionResumptionExecutionFactory;
    }

    public OctopusInstanceEnvironment OctopusInstanceEnvironment { get; }
    public ITaskContext TaskContext { get; }
    public Seams Seams { get; }
    public ReadModels ReadModels { get; }
    public ExecutionFeatureToggles ExecutionFeatureToggles { get; }
    public IActionResumptionExecutionFactory ActionResumptionExecutionFactory { get; }

    /// <summary>
    /// Returns the stored props, or throws InvalidOperationException if null was passed in; there
    /// is no non-throwing way to check for them.
    /// </summary>
    public ResilientProcessExecutionProps GetResilientProcessExecutionPropsOrThrow()
    {
        return resilientProcessExecutionProps
            ?? throw new InvalidOperationException("This should not happen! This should not be called in the V1 Executions pipeline!");
    }
}

public class ResilientProcessExecutionProps(
    ProcessStaticData processStaticData,
    OctopusInstanceData octopusInstanceData,
    ServicesResolvedFromContainer servicesResolvedFromContainer
)
{
    public ProcessStaticData ProcessStaticData { get; } = processStaticData;
    public OctopusInstanceData OctopusInstanceData { get; } = octopusInstanceData;
    public ServicesResolvedFromContainer ServicesResolvedFromContainer { get; } = servicesResolvedFromContainer;
}

/// <summary>
/// Step-level snapshot that carries the same instance data, static data and services as the process
/// props, plus the worker leases, space and correlation id.
/// </summary>
public record ResilientStepExecutionProps(ProcessExecutionId ProcessExecutionId,
    OctopusInstanceData OctopusInstanceData,
    ProcessStaticData ProcessStaticData,
    OctopusInstanceEnvironment OctopusInstanceEnvironment,
    ServicesResolvedFromContainer ServicesResolvedFromContainer,
    WorkerLeasing.WorkerLeases WorkerLeases,
    SpaceId SpaceId,
    CorrelationId ServerTaskCorrelationId);

public class ProcessStaticData(
    AsyncLazy<DeprecationsConfiguration> deprecationsConfiguration,
    Lazy<ExecutionsProxyConfiguration> executionsProxyConfiguration,
    IScriptExecutionConfiguration scriptExecutionConfiguration
)
{
    /// <summary>
    /// The AsyncLazy itself is exposed, so each consumer awaits it rather than having the
    /// configuration loaded here.
    /// </summary>
    public AsyncLazy<DeprecationsConfiguration> DeprecationsConfiguration { get; } = deprecationsConfiguration;
    /// <summary>
    /// Reads the Lazy on every access, so the configuration is built on first access rather than at
    /// construction.
    /// </summary>
    public ExecutionsProxyConfiguration ExecutionsProxyConfiguration => executionsProxyConfiguration.Value;
    public IScriptExecutionConfiguration ScriptExecutionConfiguration { get; } = scriptExecutionConfiguration;
}

public class ReadModels(IDeploymentTargetsReadModel deploymentTargetsReadModel)
{
    public IDeploymentTargetsReadModel DeploymentTargets { get; } = deploymentTargetsReadModel;
}
