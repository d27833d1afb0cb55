/*
 * Builds the list of bootstrapper script generators for each kind of target. Tentacle gets a
 * PowerShell generator plus a Bash one, Kubernetes gets a single Kubernetes-specific Bash
 * generator, and SSH gets one Bash generator with an explicit tools platform. In each list, a Bash
 * generator and its tool extraction strategy receive the same paths instance, so both resolve the
 * same locations. The staging-directory toggle is passed unchanged to every Bash extraction
 * strategy.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;
using CalvaDor.Orchestration.Targets.Ssh;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Model.Machines;

public static class BootstrapScriptFactory
{
    public static IReadOnlyList<IBootstrapperScriptGenerator> TentacleBootstrapScripts(OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle, UseStagingDirectoriesForBashToolInstallationFeatureToggle.Resolved useStagingDirectoriesForBashToolInstallationFeatureToggle)
    {
        // One paths instance is shared by the generator and its extraction strategy so that both
        // agree on where tools live.
        var bootstrapScriptRunningInsideBash = new TentacleBashPaths();
        return
        [
            new PowerShellBootstrapperScriptGenerator(octoDiffToolingFeatureToggle),
            new BashBootstrapperScriptGenerator(bootstrapScriptRunningInsideBash, toolsPlatform: null,
                toolExtractionStrategy: new ExtractViaBashToolExtractionStrategy(bootstrapScriptRunningInsideBash, useStagingDirectoriesForBashToolInstallationFeatureToggle))
        ];
    }

    public static IReadOnlyList<IBootstrapperScriptGenerator> KubernetesBootstrapScripts(UseStagingDirectoriesForBashToolInstallationFeatureToggle.Resolved useStagingDirectoriesForBashToolInstallationFeatureToggle)
    {
        // As in the Tentacle list, one paths instance is shared by the generator and its
        // extraction strategy.
        var bootstrapScriptRunningInsideBash = new TentacleBashPaths();
        return
        [
            new KubernetesTentacleBashBootstrapperScriptGenerator(bootstrapScriptRunningInsideBash, toolsPlatform: null,
                toolExtractionStrategy:
                new ExtractViaBashToolExtractionStrategy(bootstrapScriptRunningInsideBash, useStagingDirectoriesForBashToolInstallationFeatureToggle))
        ];
    }

    public static IReadOnlyList<IBootstrapperScriptGenerator> SshBootstrapScripts(ExecutionsMachine machine, Core.ExecutionsV2.Machines.Endpoints.ExecutionsSshEndpoint sshEndpoint, ScriptTicket scriptTicket, UseStagingDirectoriesForBashToolInstallationFeatureToggle.Resolved useStagingDirectoriesForBashToolInstallationFeatureToggle)
    {
        
        // A null or empty DotNetCorePlatform falls back to "linux-x64": for example "" becomes
        // "linux-x64", while "linux-arm64" is kept as is.
        var platform = string.IsNullOrEmpty(sshEndpoint.DotNetCorePlatform) ? "linux-x64" : sshEndpoint.DotNetCorePlatform; 
        
        // SSH paths depend on the script ticket and the machine slug, so a new instance is built
        // for each call.
        var bootstrapScriptRunningInsideBash = new SshBashPaths(scriptTicket, machine.Slug);
        return
        [
            new BashBootstrapperScriptGenerator(bootstrapScriptRunningInsideBash, platform,
                toolExtractionStrategy: new ExtractViaBashToolExtractionStrategy(bootstrapScriptRunningInsideBash, useStagingDirectoriesForBashToolInstallationFeatureToggle))
        ];
    }
}
