/*
 * Specialises the bash bootstrapper for Kubernetes agents and workers by passing true for the
 * disable flag. An action container therefore never becomes a docker run, and Calamari starts
 * directly or under setsid, with the matching kill on cancel. Building images is refused outright
 * before any script is generated.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.Orchestration.Targets.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators
{
    
    /// <summary>
    /// The docker command to run calamari inside of a worker step container is disabled on the Kubernetes tentacle.
    /// </summary>
    public class KubernetesTentacleBashBootstrapperScriptGenerator : BashBootstrapperScriptGenerator
    {
        public KubernetesTentacleBashBootstrapperScriptGenerator(
            IBashPaths bashPaths,
            string toolsPlatform,
            IToolExtractionStrategy toolExtractionStrategy,
            string[]? additionalContainerPathsToMap = null)
            : base(bashPaths, toolsPlatform, toolExtractionStrategy, additionalContainerPathsToMap, true)
        {
        }

        public override ScriptCollection ForToolExecution(
            CalamariPackageVersion calamari,
            OctoDiffPackageVersion? octodiff,
            string toolCommand,
            IReadOnlyList<Argument> calamariArguments,
            IReadOnlyList<DeploymentToolPackageVersion> tools,
            string? customCalamariExecutable,
            ActionContainerDetails? actionContainer,
            ExecutionTargetDetails? executionTargetDetails,
            string? dockerBuildCommand)
        {
            // Only null passes this check: even an empty build command is rejected here, although
            // the base would treat it as no build. The check runs before any script text is
            // produced, so generation fails with ActivityFailedException.
            if (dockerBuildCommand != null)
            {
                throw new ActivityFailedException("Docker cannot be used on Kubernetes agents and workers. Only physical/virtual machine workers are able to build images as part of step execution.");
            }
            return base.ForToolExecution(calamari, octodiff, toolCommand, calamariArguments, tools, customCalamariExecutable, actionContainer, executionTargetDetails, dockerBuildCommand);
        }
    }
}
