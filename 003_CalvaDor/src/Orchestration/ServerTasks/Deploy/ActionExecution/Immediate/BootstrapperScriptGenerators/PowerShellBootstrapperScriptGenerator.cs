/*
 * Generates PowerShell scripts for Windows targets. The precheck reports operating system details
 * and the bootstrapper name as service messages. The tool-execution script first confirms that
 * Calamari and each required tool package are extracted under the home folder, reporting every
 * missing one before exiting with 1, and then runs Calamari directly or inside docker run. Folder
 * paths come from GetPackageFolder, whose home folder form depends on PackageFolderUsage, and an
 * optional Octodiff branch lets a target report a signature of its latest Calamari package instead
 * of only asking for the tool.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Octopus.Core.Extensions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators
{
    public class PowerShellBootstrapperScriptGenerator : IBootstrapperScriptGenerator
    {
        public const string BootstrapperName = "PowerShell";
        /// <summary>
        /// Home folder text used when a path is written straight into the script; the default
        /// constructor sets it to the PowerShell environment expression.
        /// </summary>
        protected readonly string HomeFolder;
        /// <summary>
        /// Home folder text used for every other PackageFolderUsage, such as the module paths that
        /// GetModulePaths returns.
        /// </summary>
        private readonly string homeFolderAsVariable;
        private readonly OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle;

        /// <summary>
        /// Defaults to the TentacleHome environment variable in both forms and to extraction
        /// through the Tentacle via PowerShell.
        /// </summary>
        public PowerShellBootstrapperScriptGenerator(OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle)
            : this("${env:TentacleHome}", "#{env:TentacleHome}", new ExtractWithTentacleViaPowerShellToolExtractionStrategy(octoDiffToolingFeatureToggle), octoDiffToolingFeatureToggle)
        {
        }

        /// <summary>
        /// additionalContainerPathsToMap may be null; GenerateDockerCommand then maps only the
        /// working directory and the home folder.
        /// </summary>
        public PowerShellBootstrapperScriptGenerator(string homeFolder, string homeFolderAsVariable, IToolExtractionStrategy toolExtractionStrategy, OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle, string[] additionalContainerPathsToMap = null)
        {
            HomeFolder = homeFolder;
            this.homeFolderAsVariable = homeFolderAsVariable;
            this.octoDiffToolingFeatureToggle = octoDiffToolingFeatureToggle;
            ToolExtractionStrategy = toolExtractionStrategy;
            additionalContainerVolumesToMap = additionalContainerPathsToMap;
        }

        readonly string[] additionalContainerVolumesToMap = null;

        public string Name => BootstrapperName;

        // Scripts must be available within the pwsh container
        public string ToolsPlatform => null;

        public string PlatformVariablesFilename => "Variables.PowerShell.secret";
        public string CommonVariablesFilename => "Variables.secret";

        /// <summary>
        /// Each value is base64-encoded by Convert-ServiceMessageValue before it goes into the
        /// single operating-system service message. The text ends with a line break, so anything
        /// appended starts on a new line.
        /// </summary>
        public static string PrecheckScript => $@"
function Convert-ServiceMessageValue([string]$value)
{{
    $valueBytes = [System.Text.Encoding]::UTF8.GetBytes($value)
	return [Convert]::ToBase64String($valueBytes)
}}

$windowsVersion = (Get-ItemProperty ""HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion"")
$name = Convert-ServiceMessageValue($($windowsVersion.ProductName))
$fullWindowsVersion = $([System.Environment]::OSVersion.Version.ToString())
$major = Convert-ServiceMessageValue($fullWindowsVersion.split('.')[0])
$minor = Convert-ServiceMessageValue($fullWindowsVersion.split('.')[1])


if([System.Environment]::Is64BitOperatingSystem -eq $true){{
    $arch = Convert-ServiceMessageValue(""x64"")
}} else {{
    $arch = Convert-ServiceMessageValue(""x86"")
}}
Write-Host ""##octopus[{BootstrapperServiceMessages.OperatingSystem.MessageName} {BootstrapperServiceMessages.OperatingSystem.MajorVersionProperty}='$($major)' {BootstrapperServiceMessages.OperatingSystem.MinorVersionProperty}='$($minor)' {BootstrapperServiceMessages.OperatingSystem.OperatingSystemNameProperty}='$($name)' {BootstrapperServiceMessages.OperatingSystem.ArchitectureProperty}='$($arch)']""
".EnsureWindowsLineEndings();

        public IToolExtractionStrategy ToolExtractionStrategy { get; }

        public ScriptCollection ForPrechecks()
        {
            return GetPrecheckScriptWithBootstrapperName();
        }

        /// <summary>
        /// Appends a Write-Host of the quoted bootstrapper-used message carrying the name
        /// "PowerShell"; this appended part is added after the line endings are normalised.
        /// </summary>
        public static ScriptCollection GetPrecheckScriptWithBootstrapperName()
        {
            return CreateScriptCollection(PrecheckScript + "Write-Host " + GetBootstrapperUsedServiceMessage());
        }

        /// <summary>
        /// Assembles one script in a fixed order: tool checks (which may exit 1), the password
        /// argument set-up, a registry-based warning, then Calamari itself. Calamari's exit code
        /// becomes the script's exit code when LastExitCode is set.
        /// </summary>
        public ScriptCollection ForToolExecution(CalamariPackageVersion calamari, OctoDiffPackageVersion octoDiff, string toolCommand, IReadOnlyList<Argument> calamariArguments, IReadOnlyList<DeploymentToolPackageVersion> tools, string customCalamariExecutable, ActionContainerDetails actionContainer, ExecutionTargetDetails executionTargetDetails, string dockerBuildCommand)
        {
            var argList = calamariArguments.ToPowerShellString();

            var toolCheckScript = GetToolCheckScript(calamari, octoDiff, tools, customCalamariExecutable);
            // The docker command uses the same inlined home folder form as the tool paths, so
            // mapped volumes and the TentacleHome value match the paths written into the script.
            var homeFolder = GetHomeFolder(PackageFolderUsage.InliningInScript);

            // $CalamariExecutablePath is set by the tool check fragment, and by the time this line
            // runs the script has either left $variablePassword empty or rewritten it to
            // "-variablesPassword=" plus the password.
            var calamariCommand = $@"{calamari.Package.Launcher} $CalamariExecutablePath {toolCommand} {argList} $variablePassword";

            var isContainer = actionContainer != null;
            // Without a container the command is prefixed by the call operator &. With one, the
            // docker run text ends in a backtick continuation, so the Calamari command that
            // follows becomes the container's command.
            var dockerCommandArgs = actionContainer != null ? GenerateDockerCommand(actionContainer, homeFolder) : "";
            // When dockerBuildCommand is non-empty, it is echoed and run with stderr merged into
            // stdout before docker run.
            return CreateScriptCollection(
                $@"
param(
  [string]$variablePassword=""""
)

function Convert-ServiceMessageValue([string]$value)
{{
    $valueBytes = [System.Text.Encoding]::UTF8.GetBytes($value)
	return [Convert]::ToBase64String($valueBytes)
}}

{toolCheckScript}

# Added to support lack of passwords in 3.0 Tentacle
if($variablePassword -ne """"){{
 $variablePassword=""-variablesPassword=""+ $variablePassword
}}

try {{
    $onlyNet472OrEarlier = (Get-ItemProperty ""HKLM:SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"").Release -le 461814
    $isWin1809 =  (Get-ItemProperty ""HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion"").ReleaseId -eq 1809
    if($isWin1809 -and $onlyNet472OrEarlier) {{
        $ErrorActionPreference = ""Continue""
        Write-Host ""When a script or process writes to error out on Windows 2019 (1809) with .NET 4.7.2 , PowerShell may terminate it immediately without allowing further code execution. This also causes only part of the error output to be shown.. Install .NET 4.8 or later to resolve this problem. [More information](https://support.example/issues/5755).""
    }}
}} catch {{
}}

{(!isContainer ? "& " : $@"
Write-Host ""##octopus[stdout-verbose]""
docker -v
{(!string.IsNullOrEmpty(dockerBuildCommand) ? $@"
Write-Host ""{dockerBuildCommand}""
{dockerBuildCommand} 2>&1" : "")}
Write-Host ""{dockerCommandArgs}""
Write-Host ""##octopus[stdout-default]""

{dockerCommandArgs}")}{calamariCommand}

if ((Test-Path variable:global:LastExitCode))
{{
	Exit $LastExitCode
}}
".EnsureWindowsLineEndings());
        }

        /// <summary>
        /// Combines the Calamari fragment with one Success.txt check per tool. Each failing check
        /// sets $PreconditionFailed, so every missing tool is reported before the single Exit 1,
        /// and PATH is extended only after all checks pass.
        /// </summary>
        string GetToolCheckScript(CalamariPackageVersion calamari, OctoDiffPackageVersion octoDiff, IReadOnlyList<DeploymentToolPackageVersion> tools, string customCalamariExecutable)
        {
            var calamariFragment = GetCalamariExecutableFragment(calamari, octoDiff, customCalamariExecutable);

            var scripts = string.Join("\r\n", tools.Select(GetPackageCheckFragment));
            var pathFragment = GetPathFragment(tools);

            return $@"
$PreconditionFailed=0

{calamariFragment}

{scripts}

if ($PreconditionFailed -ne 0) {{
    Exit 1
}}

{pathFragment}";
        }

        /// <summary>
        /// InliningInScript gets HomeFolder; any other value falls to the default branch and gets
        /// the variable form.
        /// </summary>
        private string GetHomeFolder(PackageFolderUsage usage)
        {
            switch (usage)
            {
                default:
                    return homeFolderAsVariable;

                case PackageFolderUsage.InliningInScript:
                    return HomeFolder;
            }
        }

        /// <summary>
        /// For example, package "Tool" at version "1.0.0", inlined with the default home folder,
        /// gives "${env:TentacleHome}\Tools\Tool\1.0.0"; the parts are always joined with
        /// backslashes.
        /// </summary>
        public virtual string GetPackageFolder(IDeploymentPackageVersion packageVer, PackageFolderUsage usage)
        {
            var homeFolder = GetHomeFolder(usage);
            return $@"{homeFolder}\Tools\{packageVer.PackageId}\{packageVer.Version}";
        }

        /// <summary>
        /// The serialised message is escaped and quoted so it can follow Write-Host as a single
        /// PowerShell argument.
        /// </summary>
        static string GetBootstrapperUsedServiceMessage()
        {
            return new ServiceMessage(BootstrapperServiceMessages.BootstrapperUsed.MessageName, new Dictionary<string, string>
            {
                [BootstrapperServiceMessages.BootstrapperUsed.BootstrapperNameProperty] = BootstrapperName
            }).ToString().EscapeAndQuoteForPowerShell();
        }

        /// <summary>
        /// Resolution order in the generated script: the CalamariDirectoryPath environment
        /// variable, then the extracted package marked by Success.txt, then the Octodiff branch
        /// when enabled, and otherwise a deployment-tool-required message with a failed
        /// precondition.
        /// </summary>
        private ScriptCollection GetCalamariExecutableFragment(CalamariPackageVersion calamari,
                                                               OctoDiffPackageVersion octoDiff,
                                                               string customCalamariExecutable)
        {
            // Names the missing tool by calamari.ToolId; both the missing-package branch and the
            // Octodiff fallbacks report it.
            var failureServiceMessage = new ServiceMessage(BootstrapperServiceMessages.DeploymentToolRequired.MessageName,
                                                           new Dictionary<string, string>
                                                           {
                                                               [BootstrapperServiceMessages.DeploymentToolRequired.FlavourIdProperty] = calamari.ToolId
                                                           })
               .ToString();

            // A custom executable path is used as given and skips every existence check and the
            // Octodiff branch.
            if (!string.IsNullOrEmpty(customCalamariExecutable))
            {
                return CreateScriptCollection(@$"$CalamariExecutablePath=""{customCalamariExecutable}""");
            }

            var calamariFolder = GetPackageFolder(calamari, PackageFolderUsage.InliningInScript);
            // Either empty or text that opens with "} elseif". It is spliced right after the path
            // assignment, so it closes the Success.txt branch and adds another one before the
            // template's final else.
            var diffConditionScript = GetDiffConditionScript(calamari, octoDiff, calamariFolder, failureServiceMessage);

            return CreateScriptCollection(@$"
if($env:CalamariDirectoryPath){{
    $CalamariExecutablePath=""$env:CalamariDirectoryPath\{calamari.ToolId}\{calamari.Package.Executable}""    
    if((Test-Path $CalamariExecutablePath) -eq $false){{
        Write-Error ""Unable To Find Calamari at $CalamariExecutablePath""
        Exit 1 
    }} else {{
        Write-Host ""##octopus[stdout-warning]""
        Write-Host ""Using custom Calamari provided by environment variable.""
        Write-Host ""##octopus[stdout-verbose]""
        Write-Host ""Calamari Path: $CalamariExecutablePath""
        Write-Host ""##octopus[stdout-default]""
    }}
}} else {{
    if (Test-Path ""{calamariFolder}\Success.txt"") {{
        $CalamariExecutablePath=""{calamariFolder}\{calamari.Package.Executable}""
    {diffConditionScript}
    }} else {{
        Write-Host {failureServiceMessage.EscapeAndQuoteForPowerShell()}
        $PreconditionFailed=1 
    }}
}}");
        }

        /// <summary>
        /// The returned text is not a complete block; it relies on the braces of the caller's
        /// surrounding if/else.
        /// </summary>
        string GetDiffConditionScript(CalamariPackageVersion calamari, OctoDiffPackageVersion octoDiff, string calamariFolder, string failureServiceMessage)
        {
            // The feature toggle is read synchronously with no cancellation, and local extraction
            // strategies never get the diff branch.
            if (!octoDiffToolingFeatureToggle.IsEnabled(CancellationToken.None).AsSync() || ToolExtractionStrategy is ExtractLocallyToolExtractionStrategy)
            {
                return string.Empty;
            }

            var octoDiffFolder = GetPackageFolder(octoDiff, PackageFolderUsage.InliningInScript);
            var octoDiffFailureServiceMessage = new ServiceMessage(BootstrapperServiceMessages.DeploymentToolRequired.MessageName, new Dictionary<string, string>
            {
                [BootstrapperServiceMessages.DeploymentToolRequired.FlavourIdProperty] = octoDiff.ToolId
            }).ToString();

            // Runs only when Success.txt is missing but latest.txt sits one level above the
            // Calamari folder. It signs the previous package with octodiff, stores a base64 copy,
            // and reports the tool id, previous version and signature, each base64-encoded. Every
            // path through it sets $PreconditionFailed, so the script still exits 1 afterwards,
            // and a missing octodiff.exe exits at once.
            return @$"}} elseif (Test-Path ""{calamariFolder}\..\latest.txt"") {{

        $OctoDiff=""{octoDiffFolder}\octodiff.exe""
        if(-not(Test-Path $OctoDiff)){{
            Write-Host {octoDiffFailureServiceMessage.EscapeAndQuoteForPowerShell()}
            Exit 1
        }}

        try {{
            Write-Host ""##octopus[stdout-verbose]""
            $LatestVersion=(Get-Content -Path ""{calamariFolder}\..\latest.txt"")
            $LatestPackage=""{calamariFolder}\..\$LatestVersion\{calamari.PackageId}.$LatestVersion.nupkg"";
            $LatestSignatureFile=""{calamariFolder}\..\$LatestVersion\{calamari.PackageId}.$LatestVersion.octosig"";
            $LatestSignatureFileB64=""{calamariFolder}\..\$LatestVersion\{calamari.PackageId}.$LatestVersion.octosigb64"";

            Write-Host ""Looking for previous package at $LatestPackage""
            if((Test-Path -Path $LatestPackage -PathType Leaf)) {{        
                Write-Host ""Generating diff signature of previous version stored at $LatestPackage.""
                . $OctoDiff signature ""$LatestPackage"" ""$LatestSignatureFile""
                $SignatureRaw=[System.IO.File]::ReadAllBytes($LatestSignatureFile)
                $SignatureBase64=[Convert]::ToBase64String($SignatureRaw)
                Set-Content $SignatureBase64 -Path $LatestSignatureFileB64
                $sss=Convert-ServiceMessageValue($SignatureBase64)
                $ToolNameBase64=Convert-ServiceMessageValue(""{calamari.ToolId}"")
                $PrevVersion=Convert-ServiceMessageValue($LatestVersion)
                Write-Host ""##octopus[deployment-tool-required Id=""""$ToolNameBase64"""" prev-version=""""$PrevVersion"""" prev-sig=""""$sss""""]""
                $PreconditionFailed=1
            }} else {{
                Write-Host ""No previous version found to create a diff signature""
                Write-Host {failureServiceMessage.EscapeAndQuoteForPowerShell()}
                $PreconditionFailed=1 
            }}
        }} catch {{
            echo ""##octopus[stdout-warning]""
            Write-Host ""Octodiff failed to generate a diff of the required tool. The full file will be transferred: $($_.Exception.Message)""
            echo ""##octopus[stdout-verbose]""
            Write-Host {failureServiceMessage.EscapeAndQuoteForPowerShell()}
            $PreconditionFailed=1 
        }}";
        }

        /// <summary>
        /// Checks only the Success.txt marker; unlike Calamari, other tools have no environment
        /// override and no diff branch.
        /// </summary>
        public ScriptCollection GetPackageCheckFragment(IDeploymentPackageVersion packageVer)
        {
            var failureServiceMessage = new ServiceMessage(BootstrapperServiceMessages.DeploymentToolRequired.MessageName,
                                                           new Dictionary<string, string>
                                                           {
                                                               [BootstrapperServiceMessages.DeploymentToolRequired.FlavourIdProperty] = packageVer.ToolId
                                                           })
               .ToString();

            // In PowerShell, escape each " with "".
            return CreateScriptCollection(@$"
if ((Test-Path ""{GetPackageFolder(packageVer, PackageFolderUsage.InliningInScript)}\Success.txt"") -eq $false) {{
    Write-Host {failureServiceMessage.EscapeAndQuoteForPowerShell()}
    $PreconditionFailed=1
}}");
        }

        /// <summary>
        /// Uses AddingToVariables, so each path carries the variable form of the home folder, with
        /// the module path appended after a backslash.
        /// </summary>
        public IReadOnlyList<string> GetModulePaths(DeploymentToolPackageVersion deploymentToolPackageVersion)
        {
            return deploymentToolPackageVersion.Package.BootstrapperModulePaths
                                               .Select(n => GetPackageFolder(deploymentToolPackageVersion, PackageFolderUsage.AddingToVariables) + "\\" + n)
                                               .ToArray();
        }

        private string GetPathFragment(IReadOnlyList<DeploymentToolPackageVersion> tools)
        {
            // Only tools flagged AddToPath are added; with none, the fragment is empty and PATH is
            // untouched.
            var addToPathTools = tools.Where(t => t.Package.Tool.AddToPath).ToArray();

            if (addToPathTools.None())
                return "";

            var toolsPaths = string.Join(";", addToPathTools.Select(GetFullPath));

            // Tool folders go after the existing PATH entries, so an executable of the same name
            // found earlier on PATH is picked first.
            var pathFragment = $"$env:Path=\"$env:Path;{toolsPaths}\"";

            return pathFragment;
        }

        /// <summary>
        /// A non-null SubFolder is joined onto the package folder with Path.Combine; otherwise the
        /// package folder itself goes on the path.
        /// </summary>
        string GetFullPath(DeploymentToolPackageVersion t)
        {
            if (t.Package.Tool.SubFolder != null)
                return System.IO.Path.Combine(GetPackageFolder(t, PackageFolderUsage.InliningInScript), t.Package.Tool.SubFolder);

            return GetPackageFolder(t, PackageFolderUsage.InliningInScript);
        }

        static ScriptCollection CreateScriptCollection(string script) => new(Octopus.Variables.ScriptSyntax.PowerShell, script);

        /// <summary>
        /// The current directory and the home folder are always mapped, ahead of any additional
        /// paths.
        /// </summary>
        static IEnumerable<string> DefaultMappedVolumes(string homeFolder) => new string[] { "${PWD}", homeFolder };

        string GenerateDockerCommand(ActionContainerDetails actionContainer, string homeFolder)
        {
            // Each path is mounted at the same path inside the container, one backtick-continued
            // -v line per path; with no extras, that makes two lines.
            var mappedVolumes = DefaultMappedVolumes(homeFolder).Concat(additionalContainerVolumesToMap ?? System.Array.Empty<string>())
                                                                .Select(volume => $@" -v ""{volume}:{volume}"" `");
            // An empty entrypoint makes the appended Calamari command run as the container's
            // command. The container is removed on exit and starts in the host's current
            // directory.
            return $@"docker run --entrypoint='' --rm `
 --env TentacleHome=""{homeFolder}"" `
 -w ${{PWD}} {actionContainer.Options} `
{string.Join(System.Environment.NewLine, mappedVolumes)}
 {actionContainer.Image} `
 ";
        }
    }
}
