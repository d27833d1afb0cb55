/*
 * Builds and runs a PowerShell script that unpacks a pushed NuGet tool package on a Windows
 * Tentacle with Tentacle's extract command. GetToolExtractionScripts reads the OctoDiff toggle to
 * choose between two script generators. The newer generator can rebuild the package from a delta
 * against a previously acquired version and keeps the new package for later diffs. Extract wraps
 * the package stream as a progress-reporting script file named after the package. It runs the
 * script on the given target with full isolation and a mutex named after the package ID. Both
 * scripts use a Success.txt marker so that repeated runs are no-ops, and both purge half-finished
 * installs, tighten folder permissions and delete sibling versions.
 */
using System;
using Octopus.Core.Packages.PackageConversion.Streams;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Extensions;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;

public class ExtractWithTentacleViaPowerShellToolExtractionStrategy : IToolExtractionStrategy
{
    readonly OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle;

    public ExtractWithTentacleViaPowerShellToolExtractionStrategy(
        OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle)
    {
        this.octoDiffToolingFeatureToggle = octoDiffToolingFeatureToggle;
    }

    public string Name => GetType().FullName;

    /// <summary>
    /// Reports no compression for the tool package handled by this strategy.
    /// </summary>
    public CompressionType ToolCompressionType => CompressionType.None;

    public ToolExtractionScripts GetToolExtractionScripts(IBootstrapperScriptGenerator bootstrapperScriptGenerator,
        IDeploymentPackageVersion package, OctoDiffPackageVersion octoDiff,
        PreviouslyAcquiredPackageVersion? previouslyAcquiredPackage)
    {
        // The same name is used for the uploaded payload in Extract and for $toolFilename inside
        // the script, so the two must stay in step.
        var packageFilename = package.IdAndVersion + ".nupkg";
        var packageFolder = bootstrapperScriptGenerator.GetPackageFolder(package, PackageFolderUsage.InliningInScript);

        // The toggle is read synchronously, without cancellation, each time scripts are generated.
        // The result picks which of the two script generators runs.
        return new ToolExtractionScripts(
            octoDiffToolingFeatureToggle.IsEnabled(CancellationToken.None).AsSync() ?
                GetScriptNew(bootstrapperScriptGenerator, package, packageFilename, octoDiff, previouslyAcquiredPackage) :
                GetScript(packageFolder, package, packageFilename),
            packageFilename);
    }

    public async Task<ScriptResult> Extract(IExecutionTarget executionTarget,
        IExecuteScriptCommandBuilderFactory executeScriptCommandBuilderFactory,
        IBootstrapperScriptGenerator bootstrapperScriptGenerator,
        IDeploymentPackageVersion package,
        Stream stream,
        Action<int> progress, SpaceId spaceId,
        ServerTaskId serverTaskId, ITaskLog taskLog,
        ScriptOutputActionHandler scriptOutputActionHandler,
        OctoDiffPackageVersion octoDiff,
        PreviouslyAcquiredPackageVersion? previouslyAcquiredPackage,
        CancellationToken cancellationToken)
    {
        using var activity =
            ActivitySources.Default.StartActivity(
                $"{nameof(ExtractWithTentacleViaPowerShellToolExtractionStrategy)}.{nameof(Extract)}");
        var scripts = GetToolExtractionScripts(bootstrapperScriptGenerator, package, octoDiff, previouslyAcquiredPackage);
        // Wrapping the stream reports transfer progress through the callback while the payload is
        // sent.
        var dataStream = stream.ToDataStreamWithProgressReporting(progress);

        // Uploads the package alongside the script under the file name that the script's extract
        // command expects.
        var payload = new ScriptFile(scripts.PackageFilename, dataStream);
        var command = executeScriptCommandBuilderFactory.Create()
            .WithScriptFile(payload)
            .WithFullIsolationLevel()
            .WithIsolationMutexName(package.PackageId);

        // isRaw is false, so the target may wrap the PowerShell body in its usual bootstrapping.
        return await executionTarget.Execute(command, scripts.Scripts, false, taskLog,
            scriptOutputActionHandler,
            cancellationToken);
    }

    /// <summary>
    /// Older script. If Success.txt exists it exits 0. It fails if the path in the
    /// TentacleExecutablePath environment variable is missing. It deletes a folder left without a
    /// marker, extracts, writes the marker only after a zero exit code, hardens the folder, removes
    /// sibling version folders and deletes a Calamari folder under TentacleHome.
    /// </summary>
    ScriptCollection GetScript(string location, IDeploymentPackageVersion package, string toolPackageFilename)
    {
        var bodyPs =
            $@"# When we push up the latest Tentacle package, we need to extract it. Since it is a NuGet package we use `Tentacle.exe extract`

$ErrorActionPreference = ""Stop""


$installPath = ""{
                    location
                }""
$successFile = ""$installPath\Success.txt""
$toolId = ""{package.PackageId}""
$toolVersion = ""{package.Version}"";
$toolDescription = ""$toolId $toolVersion""
$toolFilename = ""{toolPackageFilename}""

Write-Host ""##octopus[stdout-verbose]""

Write-Host ""Checking for $successFile""
if ((Test-Path $successFile) -eq $true)
{{
	Write-Host ""$toolDescription already extracted, doing nothing""
    Exit 0
}}

if ((Test-Path ""${{env:TentacleExecutablePath}}"") -eq $false)
{{
	Write-Error ""Tentacle.exe not found: ${{env:TentacleExecutablePath}}""
    Exit 1
}}

# If the Success.txt file does not exist, but the directory containing it does, then it must be a partially failed update. If so, we need to
# purge it before we proceed.
if ((Test-Path $installPath) -eq $true)
{{
    Write-Host ""Previous extraction of '$toolDescription' failed. Attempting to delete and re-extract...""
    Remove-Item $installPath -Recurse -Force
}}


& ""${{env:TentacleExecutablePath}}"" extract --package $toolFilename --destination $installPath --console
if ($LastExitCode -ne 0)
{{
    Write-Error ""Extraction of $toolFilename failed""
	Exit 1
}}

New-Item $successFile -Type File | Out-Null
Write-Host ""$toolDescription extracted to $installPath""

{
                        WindowsToolScriptGenerator.GetHardeningScript(location)
                    }
Write-Host ""##octopus[stdout-verbose]""

Write-Host ""Cleaning up old $toolId versions...""

Write-Host ""Keeping only $toolId version $toolVersion...""
$installFolder = Get-Item $installPath
$siblings = Get-ChildItem $installFolder.Parent.FullName -Exclude $installFolder.Name | ?{{$_.PSIsContainer}}

if($siblings.Count -gt 0) {{
    $siblings | % {{
        Write-Host ""Removing $($_.FullName)...""
        Remove-Item $_.FullName -Recurse -Force
    }}
}} else {{
    Write-Host ""Found no old versions of $toolId to delete...""
}}

$oldLocation = Join-Path $env:TentacleHome ""Calamari""
if(Test-Path $oldLocation) {{
    Remove-Item $oldLocation -Recurse -Force
}}

Write-Host ""##octopus[stdout-default]""
";

        // The body is converted to Windows line endings because it runs under PowerShell on
        // Windows.
        return new ScriptCollection(scriptSyntax: ScriptSyntax.PowerShell,
            scriptBody: bodyPs.EnsureWindowsLineEndings());
    }

    /// <summary>
    /// Same flow as GetScript, with a diff-patching block inserted before the extract and a block
    /// after it that keeps the package for later diffs.
    /// </summary>
    ScriptCollection GetScriptNew(IBootstrapperScriptGenerator bootstrapperScriptGenerator,
        IDeploymentPackageVersion package, string toolPackageFilename, OctoDiffPackageVersion octoDiff, PreviouslyAcquiredPackageVersion? previouslyAcquiredPackage)
    { 
        var packageFolder = bootstrapperScriptGenerator.GetPackageFolder(package, PackageFolderUsage.InliningInScript);
        var octoDiffFolder = bootstrapperScriptGenerator.GetPackageFolder(octoDiff, PackageFolderUsage.InliningInScript);
        // The DiffProcessFailed service message is escaped and quoted as a PowerShell string, so
        // each failure path in the diff block can Write-Host it verbatim.
        var diffFailedDefect = new ServiceMessage(BootstrapperServiceMessages.DiffProcessFailed.MessageName).ToString().EscapeAndQuoteForPowerShell();

        // When the toggle is on, the new .nupkg is moved into the install folder and latest.txt
        // one level up records the version. Otherwise nothing is added.
        var saveNewPackageForFurtherDiffs = octoDiffToolingFeatureToggle.IsEnabled(CancellationToken.None).AsSync() ?
            @"Write-Host ""##octopus[stdout-verbose]""
Write-Host ""Moving $toolFilename into $installPath for future update diffs""
Move-Item -Path ""$toolFilename"" -Destination ""$installPath""
Set-Content -Path ""$installPath\..\latest.txt"" -Value ""$toolVersion""" 
     :
     string.Empty;

        // With a previous version, the uploaded file is renamed to "<name>.sig" and passed to
        // octodiff patch against the older package. For previous version 1.0 the basis path is
        // "{packageFolder}\..\1.0\{PackageId}.1.0.nupkg". A missing octodiff, a non-zero exit or
        // any thrown error emits the failure message and exits 1.
        var latestVersion = previouslyAcquiredPackage == null ? string.Empty : 
            $@"
$SigPath=""$toolFilename.sig""
mv $toolFilename $SigPath 
$LatestPackage=""{packageFolder}\..\{previouslyAcquiredPackage.Version}\{package.PackageId}.{previouslyAcquiredPackage.Version}.nupkg"";
$OctoDiff=""{octoDiffFolder}\octodiff.exe""

try {{
    if(-not(Test-Path $OctoDiff)){{
        Write-Host ""##octopus[stdout-warning]""
        Write-Host ""OctoDiff appears to be missing. It must have been present to generate the signature.""
        Write-Host {diffFailedDefect}
        Exit 1 
    }}

    Write-Host ""Applying tooling diff patch""
    . $OctoDiff patch $LatestPackage $SigPath $toolFilename
    if ($LastExitCode -ne 0)
    {{
        Write-Host ""##octopus[stdout-warning]""
        Write-Host ""Patching of $LatestPackage failed""
        Write-Host {diffFailedDefect}
	    Exit 1
    }};

    & ""${{env:TentacleExecutablePath}}"" extract --package $toolFilename --destination $installPath --console
    if ($LastExitCode -ne 0)
    {{
        Write-Host ""##octopus[stdout-warning]""
        Write-Host ""Extraction of $toolFilename failed""
        Write-Host {diffFailedDefect}
	    Exit 1
    }};
}} catch {{
    Write-Host {diffFailedDefect}
    Exit 1
}}
";
        
        // The diff block runs after the stale-folder purge and before the common extract. The
        // keep-for-diffs block runs after the marker is written but before hardening and sibling
        // cleanup.
        var bodyPs =
            $@"# When we push up the latest Tentacle package, we need to extract it. Since it is a NuGet package we use `Tentacle.exe extract`

$ErrorActionPreference = ""Stop""


$installPath = ""{packageFolder}""
$successFile = ""$installPath\Success.txt""
$toolId = ""{package.PackageId}""
$toolVersion = ""{package.Version}"";
$toolDescription = ""$toolId $toolVersion""
$toolFilename = ""{toolPackageFilename}""

Write-Host ""##octopus[stdout-verbose]""

Write-Host ""Checking for $successFile""
if ((Test-Path $successFile) -eq $true)
{{
	Write-Host ""$toolDescription already extracted, doing nothing""
    Exit 0
}}

if ((Test-Path ""${{env:TentacleExecutablePath}}"") -eq $false)
{{
	Write-Error ""Tentacle.exe not found: ${{env:TentacleExecutablePath}}""
    Exit 1
}}

# If the Success.txt file does not exist, but the directory containing it does, then it must be a partially failed update. If so, we need to
# purge it before we proceed.
if ((Test-Path $installPath) -eq $true)
{{
    Write-Host ""Previous extraction of '$toolDescription' failed. Attempting to delete and re-extract...""
    Remove-Item $installPath -Recurse -Force
}}
{latestVersion}

& ""${{env:TentacleExecutablePath}}"" extract --package $toolFilename --destination $installPath --console
if ($LastExitCode -ne 0)
{{
    Write-Error ""Extraction of $toolFilename failed""
	Exit 1
}}

New-Item $successFile -Type File | Out-Null
Write-Host ""$toolDescription extracted to $installPath""

{saveNewPackageForFurtherDiffs}

{
                        WindowsToolScriptGenerator.GetHardeningScript(packageFolder)
                    }
Write-Host ""##octopus[stdout-verbose]""

Write-Host ""Cleaning up old $toolId versions...""

Write-Host ""Keeping only $toolId version $toolVersion...""
$installFolder = Get-Item $installPath
$siblings = Get-ChildItem $installFolder.Parent.FullName -Exclude $installFolder.Name | ?{{$_.PSIsContainer}}

if($siblings.Count -gt 0) {{
    $siblings | % {{
        Write-Host ""Removing $($_.FullName)...""
        Remove-Item $_.FullName -Recurse -Force
    }}
}} else {{
    Write-Host ""Found no old versions of $toolId to delete...""
}}

$oldLocation = Join-Path $env:TentacleHome ""Calamari""
if(Test-Path $oldLocation) {{
    Remove-Item $oldLocation -Recurse -Force
}}

Write-Host ""##octopus[stdout-default]""
";

        return new ScriptCollection(scriptSyntax: ScriptSyntax.PowerShell,
            scriptBody: bodyPs.EnsureWindowsLineEndings());
    }
}

/// <summary>
/// Carries the generated script collection together with the package file name that Extract uploads
/// and the script extracts.
/// </summary>
public class ToolExtractionScripts(ScriptCollection scripts, string packageFilename)
{
    public ScriptCollection Scripts { get; } = scripts;
    public string PackageFilename { get; } = packageFilename;
}
