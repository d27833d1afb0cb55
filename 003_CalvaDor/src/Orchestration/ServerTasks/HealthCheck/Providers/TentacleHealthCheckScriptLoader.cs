/*
 * Builds the Tentacle health check scripts in two flavours, PowerShell from HealthCheck.ps1 and
 * bash from health-check.sh, and returns both. Both scripts share the policy's custom scripts, the
 * machine's variables, the resolved target platform, the bundled Calamari version and the SHA-1
 * log level, each written in its own syntax. PowerShell receives the platform as a placeholder
 * value, while bash receives it inside the Calamari folder path.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.Core.Extensions;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.Targets.Scripting.Bootstrappers;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public class TentacleHealthCheckScriptLoader : IHealthCheckScriptLoader
{
    private readonly ISha1SupportDetector sha1SupportDetector;
    private readonly MachinePolicyHealthCheck machinePolicyHealthCheck;
    private readonly IBundledPackageStore bundledPackageStore;
    private readonly ITaskLogStackFactory taskLogStackFactory;

    public TentacleHealthCheckScriptLoader(MachinePolicyHealthCheck machinePolicyHealthCheck,
        IBundledPackageStore bundledPackageStore, ITaskLogStackFactory taskLogStackFactory,
        ISha1SupportDetector sha1SupportDetector)
    {
        this.sha1SupportDetector = sha1SupportDetector;
        this.machinePolicyHealthCheck = machinePolicyHealthCheck;
        this.bundledPackageStore = bundledPackageStore;
        this.taskLogStackFactory = taskLogStackFactory;
    }

    public async Task<HealthCheckScripts> LoadScripts(Machine machine,
        ExecutionTargetDetails executionTargetDetails, CancellationToken cancellationToken)
    {
        var taskLog = taskLogStackFactory.PeekTaskLog();
        var machinePolicy =
            await machinePolicyHealthCheck.GetMachineHealthCheckPolicy(machine, taskLog, cancellationToken);
        var customScripts =
            await machinePolicyHealthCheck.GetCustomHealthCheckScripts(machinePolicy, taskLog, cancellationToken);

        // Action handlers natively support variables, however script handlers require us to supply the variables.
        var variables = new VariableCollection();
        machine.ContributeVariables(variables);
        var scriptVariables = ScriptBootstrapper.ToDictionary(variables);

        // We have this available to us on executionTargetDetails, but given we're not using action handlers here,
        // we need to fall back to doing the resolution of the target platform ourselves.
        var platform = executionTargetDetails.ResolveTargetPlatform();

        // The same bundled version goes into both scripts, so both look for the same Calamari
        // build.
        var calamariVersion = bundledPackageStore.GetVersion(CalamariFlavours.CalamariStandard);

        // Fetched once and written into both scripts: "warn", "error", or an empty string when the
        // deprecation toggle is off.
        var sha1SupportThreshold = await sha1SupportDetector.GetLogLevel(cancellationToken);

        // Each Replace swaps every occurrence of its placeholder; the PowerShell text keeps the
        // template's own line endings.
        var powershellScript = HealthCheckScriptUtils
            .LoadScript("HealthCheck.ps1")
            .Replace("{{VariableDeclarations}}", PowerShellBootstrapper.DeclareVariables(scriptVariables))
            .Replace("{{CalamariVersion}}", calamariVersion)
            .Replace("{{MachinePolicyCustomScript}}", customScripts[ScriptSyntax.PowerShell])
            .Replace("{{CalamariPlatform}}", platform)
            .Replace("{{Sha1SupportThreshold}}", sha1SupportThreshold);

        // Line endings are normalised before the SHA-1 value goes in. That value is a single word
        // or empty, so it adds no line breaks.
        var bashScript = HealthCheckScriptUtils
            .LoadScript("health-check.sh")
            .Replace("{{CalamariLocation}}", GetCalamariPathOnBash(calamariVersion, platform))
            .Replace("{{VariableDeclarations}}", BashBootstrapper.DeclareVariables(scriptVariables))
            .Replace("{{CalamariVersion}}", calamariVersion)
            .Replace("{{MachinePolicyCustomScript}}", customScripts[ScriptSyntax.Bash])
            .EnsureUnixLineEndings()
            .Replace("{{Sha1SupportThreshold}}", sha1SupportThreshold);

        return new HealthCheckScripts(powershellScript, bashScript);
    }

    /// <summary>
    /// Unlike SshBashPaths, TentacleBashPaths takes no machine, so the folder depends only on
    /// platform and version. Example: platform linux-x64 gives package Calamari.linux-x64 for that
    /// version.
    /// </summary>
    private static string GetCalamariPathOnBash(string calamariVersion, string platform)
    {
        var bashPaths = new TentacleBashPaths();
        return BashBootstrapperScriptGenerator.GetPackageFolder(bashPaths, $"Calamari.{platform}", calamariVersion);
    }
}
