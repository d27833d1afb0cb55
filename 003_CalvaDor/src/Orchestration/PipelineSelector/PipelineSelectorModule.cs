/*
 * Autofac module that wires the pipeline selector and its collaborators: the compatibility
 * detector and its rules, anomaly detection, the data and target/worker finders, and the
 * concurrency threshold providers. Most services get one instance per lifetime scope. The
 * known-variable detector is shared from the root scope. Types registered without a lifetime get
 * Autofac's default of a new instance per resolve.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection;
using Octopus.Core.Features.ServerTasks.Rules.WhenAServerTaskIsCompleted;
using Octopus.Core.Infrastructure.AssemblyScanning;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

namespace CalvaDor.Orchestration.PipelineSelector;

public class PipelineSelectorModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ExecutionPipelineSelector>().As<IExecutionsPipelineSelector>()
            .InstancePerLifetimeScope();

        // The type name is fully qualified because, inside this namespace, the bare name
        // V2PipelineCompatibilityDetector resolves to the child namespace of the same name, not
        // the class.
        builder.RegisterType<CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.V2PipelineCompatibilityDetector>().As<IV2PipelineCompatibilityDetector>().InstancePerLifetimeScope();
        builder.RegisterType<PreventExecutionOnV2PipelineWhenAnAnomalyExists>().As<IPreventExecutionOnV2PipelineWhenAnAnomalyExists>().InstancePerLifetimeScope();
        // Assembly scanning registers every non-abstract anomaly rule type both under the
        // interface, so a collection of the interface resolves all of them, and as itself for
        // direct injection.
        builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository.Where(t => t.IsAssignableTo<IDetectServerTaskExecutionAnomalyRule>()).ToArray()).As<IDetectServerTaskExecutionAnomalyRule>().AsSelf().InstancePerLifetimeScope();
        // With no lifetime given, each resolve of this pipeline creates a fresh instance.
        builder.RegisterType<DetectAllServerTaskExecutionAnomaliesPipeline>().As<IDetectAllServerTaskExecutionAnomaliesPipeline>();
        // Every non-abstract compatibility rule type is registered only under its interface; the
        // AssignableTo filter repeats the Where filter.
        builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository.Where(t => t.IsAssignableTo<IV2PipelineCompatibilityRule>()).ToArray()).AssignableTo<IV2PipelineCompatibilityRule>().As<IV2PipelineCompatibilityRule>().InstancePerLifetimeScope();
        // Root lifetime scope means one detector instance is shared by all child scopes.
        builder.RegisterType<KnownVariableDetector>().InstancePerRootLifetimeScope().As<IKnownVariableDetector>();
        builder.RegisterType<CompatibilityDetectorServerTaskDataProvider>().As<ICompatibilityDetectorServerTaskDataProvider>().InstancePerLifetimeScope();
        builder.RegisterType<EEPSTargetsForTaskFinder>().AsSelf();
        builder.RegisterType<EEPSWorkerFinder>().AsSelf();
        builder.RegisterType<EepsConcurrencyThresholds>().AsSelf();
        builder.RegisterType<MaxConcurrentActionsThresholdProvider>().As<IMaxConcurrentActionsThresholdProvider>().InstancePerLifetimeScope();
        builder.RegisterType<MaxConcurrentTasksThresholdProvider>().As<IMaxConcurrentTasksThresholdProvider>().InstancePerLifetimeScope();
        builder.RegisterType<HighConcurrencyThresholdsProvider>().As<IHighConcurrencyThresholdsProvider>().InstancePerLifetimeScope();
        builder.RegisterType<AnomalyDetectorDataAvailableVerifier>().As<IAnomalyDetectorDataAvailableVerifier>().InstancePerLifetimeScope();
    }
}
