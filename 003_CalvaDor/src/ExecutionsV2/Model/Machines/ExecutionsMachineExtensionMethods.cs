/*
 * Picks the bootstrapper script generators for a machine from the type of its endpoint. Kubernetes
 * tentacle endpoints and SSH endpoints each get their own script set, and every other case falls
 * back to the tentacle set. The staging-directory toggle reaches all three branches, while the
 * OctoDiff toggle is used only by the tentacle set and the script execution id only by the SSH
 * set.
 */
#nullable enable

using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Features.Machines;
using CalvaDor.ExecutionsV2.Integrations.Tentacle;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;

namespace CalvaDor.ExecutionsV2.Model.Machines
{
    public static class ExecutionsMachineExtensionMethods
    {
        /// <summary>
        /// Declares members that can be called on an ExecutionsMachine value as though they were
        /// its own.
        /// </summary>
        extension(ExecutionsMachine machine)
        {
            public IReadOnlyList<IBootstrapperScriptGenerator> BootstrapperScriptGenerators(
                OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle,
                ScriptExecutionId scriptExecutionId,
                UseStagingDirectoriesForBashToolInstallationFeatureToggle.Resolved useStagingDirectoriesForBashToolInstallationFeatureToggle)
            {
                // A null machine or a machine with a null endpoint yields null here, which matches
                // no type pattern and so lands in the tentacle branch rather than failing.
                return machine?.Endpoint switch
                {
                    ExecutionsKubernetesTentacleEndpoint =>
                        BootstrapScriptFactory.KubernetesBootstrapScripts(
                            useStagingDirectoriesForBashToolInstallationFeatureToggle),

                    ExecutionsSshEndpoint sshEndpoint =>
                        BootstrapScriptFactory.SshBootstrapScripts(
                            machine,
                            sshEndpoint,
                            scriptExecutionId.CreateScriptTicket(),
                            useStagingDirectoriesForBashToolInstallationFeatureToggle),

                    _ =>
                        BootstrapScriptFactory.TentacleBootstrapScripts(
                            octoDiffToolingFeatureToggle,
                            useStagingDirectoriesForBashToolInstallationFeatureToggle)
                };
            }
        }
    }
}
