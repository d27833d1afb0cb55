/*
 * Strategy for getting tool packages onto an execution target and unpacking them there. It gives
 * its name and the compression type used for tools. It builds extraction scripts with the help of
 * a bootstrapper script generator, and it performs the extraction by sending a package stream to a
 * target and running scripts there. Both steps accept an OctoDiff package version and a previously
 * acquired package version.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction
{
    public interface IToolExtractionStrategy
    {
        string Name { get; }
        CompressionType ToolCompressionType { get; }
        /// <summary>
        /// Returns ToolExtractionScripts built from the given generator, package, OctoDiff version
        /// and previously acquired package, with no target involved.
        /// </summary>
        ToolExtractionScripts GetToolExtractionScripts(IBootstrapperScriptGenerator bootstrapperScriptGenerator,
            IDeploymentPackageVersion package,
            OctoDiffPackageVersion octoDiff,
            PreviouslyAcquiredPackageVersion previouslyAcquiredPackage);

        /// <summary>
        /// Receives the target, the command builder factory and the bootstrapper generator on each
        /// call, together with the package stream, an int progress callback, space and server task
        /// IDs, and a ScriptOutputActionHandler, and returns the ScriptResult.
        /// </summary>
        Task<ScriptResult> Extract(IExecutionTarget executionTarget,
            IExecuteScriptCommandBuilderFactory executeScriptCommandBuilderFactory,
            IBootstrapperScriptGenerator bootstrapperScriptGenerator,
            IDeploymentPackageVersion package,
            Stream stream,
            System.Action<int> progress,
            SpaceId spaceId,
            ServerTaskId serverTaskId,
            ITaskLog taskLog,
            ScriptOutputActionHandler scriptOutputActionHandler,
            OctoDiffPackageVersion octoDiff,
            PreviouslyAcquiredPackageVersion previouslyAcquiredPackage,
            CancellationToken cancellationToken);
    }
}
