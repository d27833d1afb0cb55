/*
 * Builds the health check script for SSH targets. It gathers the machine policy's custom scripts,
 * the bundled Calamari version, the machine's variables and the Calamari folder on the target, and
 * fills them into the health-check.sh template. Only a bash script is produced; the PowerShell
 * slot of HealthCheckScripts is null.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Scripting.Bootstrappers;
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.Core.Extensions;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public class SshHealthCheckScriptLoader : IHealthCheckScriptLoader
{
    private readonly MachinePolicyHealthCheck machinePolicyHealthCheck;
    private readonly IBundledPackageStore bundledPackageStore;
    private readonly ITaskLogStackFactory taskLogStackFactory;

    public SshHealthCheckScriptLoader(MachinePolicyHealthCheck machinePolicyHealthCheck,
        IBundledPackageStore bundledPackageStore, ITaskLogStackFactory taskLogStackFactory)
    {
        this.machinePolicyHealthCheck = machinePolicyHealthCheck;
        this.bundledPackageStore = bundledPackageStore;
        this.taskLogStackFactory = taskLogStackFactory;
    }

    public async Task<HealthCheckScripts> LoadScripts(Machine machine, ExecutionTargetDetails? executionTargetDetails,
        CancellationToken cancellationToken)
    {
        var taskLog = taskLogStackFactory.PeekTaskLog();
        var machinePolicy = await machinePolicyHealthCheck.GetMachineHealthCheckPolicy(machine, taskLog, cancellationToken);
        var customScripts = await machinePolicyHealthCheck.GetCustomHealthCheckScripts(machinePolicy, taskLog, cancellationToken);
        // A machine whose endpoint is not an SshEndpoint fails here with an InvalidCastException.
        var endpoint = (SshEndpoint) machine.Endpoint;

        var calamariVersion = bundledPackageStore.GetVersion(CalamariFlavours.CalamariStandard);

        var variables = new VariableCollection();
        // While variables may not be used in this health check currently, passing them through prepares us for a future where we may want to
        // pass configuration through from the server to this script, rather than needing to recompile Calamari.
        machine.ContributeVariables(variables);
        // Flattened to a dictionary so BashBootstrapper can write the variables as declarations
        // into the template.
        var scriptVariables = ScriptBootstrapper.ToDictionary(variables);

        var bashPaths = new SshBashPaths(null, machine);
        // Example: a blank or whitespace-only DotNetCorePlatform falls back to linux-x64, so the
        // package name becomes Calamari.linux-x64 within that version's folder under the SSH bash
        // paths.
        var platform = string.IsNullOrWhiteSpace(endpoint.DotNetCorePlatform) ? "linux-x64" : endpoint.DotNetCorePlatform;
        var calamariPath = BashBootstrapperScriptGenerator.GetPackageFolder(bashPaths, $"Calamari.{platform}", calamariVersion);

        // Each Replace swaps every occurrence of its placeholder. Line endings are normalised
        // last, so the inserted values, including any custom policy script, are covered too.
        var bashScript = HealthCheckScriptUtils
            .LoadScript("health-check.sh")
            .Replace("{{CalamariLocation}}", calamariPath)
            .Replace("{{VariableDeclarations}}", BashBootstrapper.DeclareVariables(scriptVariables))
            .Replace("{{CalamariVersion}}", calamariVersion)
            .Replace("{{MachinePolicyCustomScript}}", customScripts[ScriptSyntax.Bash])
            .EnsureUnixLineEndings();

        return new HealthCheckScripts(null, bashScript);
    }
}
