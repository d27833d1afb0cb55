/*
 * Runs the steps of a Tentacle upgrade on one machine by sending PowerShell or Bash scripts
 * through the ad hoc action dispatcher. Each public method builds a Calamari run-script command,
 * loads script bodies embedded in the assembly and fills their {{...}} placeholders. It then hands
 * the command to Invoke, which maps the stored machine and dispatches it. Methods read results
 * back from output variables, such as the version info or the upgrade exit code. The upgrade first
 * tries the Linux package managers and otherwise uploads the bundled upgrade files with the
 * script. Separate methods check the exit code, collect logs and clean up by install id.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Accounts;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Orchestration.Targets.Tentacles.Observability;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using IMachineService = CalvaDor.Orchestration.ServerTasks.IMachineService;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class TentacleUpgradeExecutionHandlers
{
    private readonly Machine machine;
    private readonly IAdHocActionDispatcher adHocActionDispatcher;
    private readonly IMachineService machineService;
    private readonly ITentacleUpgradePackageStore upgradePackageStore;
    private readonly IEndpointService endpointService;

    public TentacleUpgradeExecutionHandlers(Machine machine,
                                     IAdHocActionDispatcher adHocActionDispatcher,
                                     IMachineService machineService,
                                     ITentacleUpgradePackageStore upgradePackageStore,
                                     IEndpointService endpointService)
    {
        this.machine = machine;
        this.adHocActionDispatcher = adHocActionDispatcher;
        this.machineService = machineService;
        this.upgradePackageStore = upgradePackageStore;
        this.endpointService = endpointService;
    }

    /// <summary>
    /// Runs a version-check script; either output variable may be missing, and then the matching
    /// field of TentacleVersionInfo is null.
    /// </summary>
    public async Task<TentacleVersionInfo> GetCurrentVersionInfo(ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var result = await Invoke(context =>
                context.CalamariCommand(CalamariFlavours.CalamariStandard, "run-script")
                    .WithVariable(SpecialVariables.Action.PowerShell.ExecuteWithoutProfile, "true")
                    .WithIsolation(ExecutionIsolation.None)
                    .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("VersionCheck.ps1"))
                    .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("VersionCheck.sh")),
            taskLog, cancellationToken);

        result.OutputVariables.TryGetValue("TentacleVersion", out OutputVariable? tentacleVersionOutput);
        result.OutputVariables.TryGetValue("TentacleNetFrameworkDescription", out OutputVariable? tentacleDotNetDescriptionOutput);
        return new TentacleVersionInfo(tentacleVersionOutput?.Value, tentacleDotNetDescriptionOutput?.Value);
    }
        
    public async Task TentacleUpgradeBeginV2(TentacleUpgradeParameters upgradeParams, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // On Linux the package-manager route is tried first. When it succeeds, the bundled upload
        // below is skipped entirely. When it returns false, the method falls through to the
        // upload.
        var isLinux = machine.IsLinux();
        if (isLinux && await TryUpgradeViaAptOrYum(upgradeParams.ExpectedVersion, taskLog, cancellationToken))
        {
            return;
        }

        // Fetched before any stream is opened; the result may be null, and then no credentials are
        // set on the command.
        var upgradeAccount = await machineService.GetTentacleUpdateAccount(machine, cancellationToken);
            
        Stream? windowsTentacleUpgradeFile = null;
        var windowsTentacleUpgraderFileName = upgradeParams.WindowsUpgraderFileName;

        Stream? tentacleFile = null;
        var tentacleFileName = upgradeParams.UpgradeFileName;
        
        // Opened outside the try, so if opening the main package below fails, the finally still
        // disposes this stream; if this open itself fails, nothing has been opened yet.
        if (windowsTentacleUpgraderFileName is not null)
            windowsTentacleUpgradeFile = upgradePackageStore.OpenTentacleUpgradeFileStreamFromBundle(windowsTentacleUpgraderFileName);

        try
        {
            tentacleFile = upgradePackageStore.OpenTentacleUpgradeFileStreamFromBundle(tentacleFileName);
            await Invoke(ctx =>
                {
                    var builder = ctx.CalamariCommand(CalamariFlavours.CalamariStandard, "run-script")
                        .WithVariable(SpecialVariables.Action.PowerShell.ExecuteWithoutProfile, "true")
                        .WithIsolation(ExecutionIsolation.None)
                        .WithIsolationTimeout(TargetsScriptMutexTimeouts.TentacleUpgrade);

                    // The upgrader is only uploaded to Windows machines, and only when a file name
                    // was given.
                    if (machine.IsWindows() && windowsTentacleUpgradeFile is not null)
                        builder.WithDataStream_DangerousInResilientPipeline(windowsTentacleUpgradeFile, windowsTentacleUpgraderFileName,
                            p => taskLog.UpdateProgress(p, "Uploading Tentacle Upgrader"));

                    builder.WithDataStream_DangerousInResilientPipeline(tentacleFile, tentacleFileName,
                            p => taskLog.UpdateProgress(p, "Uploading Tentacle package"));

                    // A null upgrader name passed to Replace removes the {{UpgraderFile}}
                    // placeholder instead of inserting text. {{RequiresNetFramework}} gets a
                    // PowerShell boolean literal, $true only when the target runtime is .NET
                    // Framework.
                    builder.WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("TentacleUpgradeBeginV2.ps1")
                                .Replace("{{InstallId}}", upgradeParams.InstallId)
                                .Replace("{{TentacleFile}}", tentacleFileName)
                                .Replace("{{UpgraderFile}}", windowsTentacleUpgraderFileName)
                                .Replace("{{RequiresNetFramework}}", upgradeParams.TargetDotNetVersion == SupportedTentacleDotNetVersion.NetFramework ? "$true" : "$false"))
                        .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("TentacleUpgradeBeginV2.sh")
                            .Replace("{{TentacleFile}}", tentacleFileName))
                        .WithVariable("TentacleVersion", upgradeParams.ExpectedVersion);

                    // Credentials are only set for a username-and-password account; any other
                    // account kind, or none, runs the script without them. A missing password is
                    // passed on as null.
                    if (upgradeAccount?.Details is UsernamePasswordAccountDetails accountDetails)
                    {
                        taskLog.Info($"Using the account {upgradeAccount.Name} to perform the Tentacle upgrade");

                        builder.WithVariable(SpecialVariables.Action.PowerShell.UserName, accountDetails.Username)
                            .WithVariable(SpecialVariables.Action.PowerShell.Password, accountDetails.Password?.Value);
                    }

                    return builder;
                },
                taskLog, cancellationToken);
        }
        finally
        {
            // Both streams are disposed whether the dispatch succeeds or throws; each null check
            // covers a stream that was never opened.
            if (tentacleFile is not null)
                await tentacleFile.DisposeAsync();

            if (windowsTentacleUpgradeFile is not null)
                await windowsTentacleUpgradeFile.DisposeAsync();
        }
    }

    /// <summary>
    /// Supplies only a Bash body, so it suits Linux machines. A failed result and any exception
    /// both become false, which lets TentacleUpgradeBeginV2 fall back to uploading the package.
    /// </summary>
    public async Task<bool> TryUpgradeViaAptOrYum(string tentacleVersion, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        try
        {
            var result = await Invoke(context =>
                            context.CalamariCommand(CalamariFlavours.CalamariStandard, "run-script")
                                .WithVariable(SpecialVariables.Action.PowerShell.ExecuteWithoutProfile, "true")
                                .WithIsolation(ExecutionIsolation.None)
                                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("TryUpgradeViaAptOrYum.sh"))
                                .WithVariable("TentacleVersion", tentacleVersion),
                        taskLog, cancellationToken);
            return result.WasSuccessful;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the script sets no UpgradeExitCode or sets one that is not an integer; for
    /// example "0" gives 0 but "abc" gives null.
    /// </summary>
    public async Task<int?> TentacleUpgradeCheckExitCode(string installId, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var result = await Invoke(context =>
                context.CalamariCommand(CalamariFlavours.CalamariStandard, "run-script")
                    .WithIsolation(ExecutionIsolation.None)
                    .WithIsolationTimeout(TargetsScriptMutexTimeouts.TentacleUpgrade)
                    .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("TentacleUpgradeCheckExitCode.ps1").Replace("{{InstallId}}", installId))
                    .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("TentacleUpgradeCheckExitCode.sh")),
            taskLog, cancellationToken);

        if (result.OutputVariables.TryGetValue("UpgradeExitCode", out OutputVariable? output) && int.TryParse(output.Value, out var exitCode))
        {
            return exitCode;
        }

        return null;
    }

    /// <summary>
    /// As in the exit-code check, only the PowerShell script gets the install id substituted; the
    /// Bash script runs as loaded.
    /// </summary>
    public async Task TentacleUpgradeCollectLogs(string installId, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await Invoke(context =>
                context.CalamariCommand(CalamariFlavours.CalamariStandard, "run-script")
                    .WithIsolation(ExecutionIsolation.None)
                    .WithIsolationTimeout(TargetsScriptMutexTimeouts.TentacleUpgrade)
                    .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("TentacleUpgradeCollectLogs.ps1").Replace("{{InstallId}}", installId))
                    .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("TentacleUpgradeCollectLogs.sh")),
            taskLog, cancellationToken);
    }
        
    /// <summary>
    /// Same command shape as log collection with its own script pair; nothing is caught here,
    /// unlike TryUpgradeViaAptOrYum, so any exception from the dispatch reaches the caller.
    /// </summary>
    public async Task TentacleUpgradeClean(string installId, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await Invoke(context =>
                context.CalamariCommand(CalamariFlavours.CalamariStandard, "run-script")
                    .WithIsolation(ExecutionIsolation.None)
                    .WithIsolationTimeout(TargetsScriptMutexTimeouts.TentacleUpgrade)
                    .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("TentacleUpgradeClean.ps1").Replace("{{InstallId}}", installId))
                    .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("TentacleUpgradeClean.sh")),
            taskLog, cancellationToken);
    }

    /// <summary>
    /// Maps the stored machine afresh on every call, using the endpoint service, and dispatches the
    /// builder against it; the two trailing arguments are passed as null.
    /// </summary>
    private async Task<IActionHandlerResult> Invoke(ActionHandlerCommandBuilder commandBuilder, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var mappedMachine = MapFromMachineToExecutionsMachine.Map(machine, endpointService);
        var result = await adHocActionDispatcher.Dispatch(mappedMachine, commandBuilder, taskLog, cancellationToken, null, null);
        return result;
    }
        
    /// <summary>
    /// The resource name uses the runtime type's namespace and assembly, so a subclass in another
    /// namespace looks in its own Scripts folder. For example, VersionCheck.ps1 resolves to that
    /// namespace followed by .Scripts.VersionCheck.ps1.
    /// </summary>
    protected string LoadScript(string fileName)
    {
        var t = GetType();
        try
        {
            var resourceName = t.Namespace + ".Scripts." + fileName;
            using var stream = t.Assembly.GetManifestResourceStream(resourceName);
            // A missing resource gives a null stream, which the StreamReader constructor rejects
            // with ArgumentNullException. The catch rethrows it with the resource name in the
            // message and the original as the inner exception.
            using var reader = new StreamReader(stream!);
            return reader.ReadToEnd();
        }
        catch (ArgumentNullException ex)
        {
            throw new ArgumentNullException($"This is most likely because the script {t.Namespace}.Scripts.{fileName} does not exist", ex);
        }
    }
}
