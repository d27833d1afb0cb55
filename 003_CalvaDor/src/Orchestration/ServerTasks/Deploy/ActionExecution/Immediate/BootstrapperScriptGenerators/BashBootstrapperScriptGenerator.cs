/*
 * Builds the bash scripts a target runs: a precheck that reports OS, architecture and setsid
 * support as base64-encoded service messages, and a launcher that checks tool packages, extends
 * PATH, sources install.sh modules and starts Calamari in the background. ForToolExecution puts
 * fragments from GetCalamariExecutableFragment, GetPackageCheckFragment and GetPathFragment into
 * one template. Every inlined package location comes from the virtual GetPackageFolder. The
 * launcher runs Calamari directly, under setsid or inside docker run, depending on the action
 * container, the disable flag and the target's setsid support. It then waits on Calamari's PID and
 * forwards SIGTERM to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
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
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators
{
    public class BashBootstrapperScriptGenerator : IBootstrapperScriptGenerator
    {
        public const string BootstrapperName = "Bash";
        /// <summary>
        /// Extra host paths mounted into the action container at identical paths, after
        /// DefaultMappedVolumes; null is treated by GenerateDockerCommand as no extra paths.
        /// </summary>
        readonly string[] additionalContainerVolumesToMap;
        /// <summary>
        /// When true, an action container does not wrap Calamari in docker run; the script falls
        /// back to setsid or a plain launch, and cancel uses the matching kill form.
        /// </summary>
        private readonly bool disableRunInDockerContainer;

        /// <summary>
        /// The public constructor always leaves docker wrapping enabled; only derived types can
        /// reach the protected overload that disables it.
        /// </summary>
        public BashBootstrapperScriptGenerator(
            IBashPaths bashPaths,
            string toolsPlatform,
            IToolExtractionStrategy toolExtractionStrategy,
            string[]? additionalContainerPathsToMap = null)
            : this(bashPaths, toolsPlatform, toolExtractionStrategy, additionalContainerPathsToMap, false)
        {
        }
        
        protected BashBootstrapperScriptGenerator(
            IBashPaths bashPaths,
            string toolsPlatform,
            IToolExtractionStrategy toolExtractionStrategy,
            string[]? additionalContainerPathsToMap,
            bool disableRunInDockerContainer)
        {
            BashPaths = bashPaths;
            ToolsPlatform = toolsPlatform;
            ToolExtractionStrategy = toolExtractionStrategy;
            this.additionalContainerVolumesToMap = additionalContainerPathsToMap;
            this.disableRunInDockerContainer = disableRunInDockerContainer;
        }

        protected IBashPaths BashPaths { get; }

        public string Name => BootstrapperName;

        public string ToolsPlatform { get; }

        public string PlatformVariablesFilename => BashPaths.PlatformVariablesFilename;
        public string CommonVariablesFilename => BashPaths.CommonVariablesFilename;

        /// <summary>
        /// Values pass through base64 so output from uname cannot break the quoted attributes of
        /// the single service message. Whether command -v finds setsid is reported here, and
        /// ForToolExecution later reads it as SupportsSetSid to pick the launch and kill form.
        /// </summary>
        public static string PrecheckScript => $@"
#!/bin/bash
encode_servicemessagevalue ()
{{
	echo -n ""$1"" | openssl enc -base64 -A
}}
os=$( encode_servicemessagevalue $(uname -s) )
arch=$( encode_servicemessagevalue $(uname -m) )
if [ -x ""$(command -v setsid)"" ]; then
  setsid_available=$( encode_servicemessagevalue ""true"" )
else
  setsid_available=$( encode_servicemessagevalue ""false"" )
fi
echo ""##octopus[{BootstrapperServiceMessages.OperatingSystem.MessageName} {BootstrapperServiceMessages.OperatingSystem.ArchitectureProperty}='$arch' {BootstrapperServiceMessages.OperatingSystem.OperatingSystemNameProperty}='$os' {BootstrapperServiceMessages.OperatingSystem.SetSidAvailable}='$setsid_available']""
".EnsureUnixLineEndings();

        public IToolExtractionStrategy ToolExtractionStrategy { get; private set; }

        /// <summary>
        /// $(pwd) stays literal here and is expanded by the shell when docker run executes, so the
        /// working directory and TentacleHome are mounted at the same paths inside the container.
        /// </summary>
        IEnumerable<string> DefaultMappedVolumes { get { return new[] { "$(pwd)", BashPaths.TentacleHome }; } }

        public ScriptCollection ForPrechecks()
        {
            return GetPrecheckScriptWithBootstrapperName();
        }

        /// <summary>
        /// Static, so callers without an instance get the same precheck; the appended echo sends a
        /// second service message naming this bootstrapper, already quoted for bash.
        /// </summary>
        public static ScriptCollection GetPrecheckScriptWithBootstrapperName()
        {
            var script = PrecheckScript + "echo " + GetBootstrapperUsedServiceMessage();
            return CreateScriptCollection(script);
        }

        /// <summary>
        /// Get the bash script for calamari
        /// </summary>
        public virtual ScriptCollection ForToolExecution(
            CalamariPackageVersion calamari,
            OctoDiffPackageVersion? octoDiff,
            string toolCommand,
            IReadOnlyList<Argument> calamariArguments,
            IReadOnlyList<DeploymentToolPackageVersion> tools,
            string? customCalamariExecutable,
            ActionContainerDetails? actionContainer,
            ExecutionTargetDetails? executionTargetDetails,
            string? dockerBuildCommand)
        {
            var varWithArgs = calamariArguments.ToBashString();

            var calamariExecutableFragment = GetCalamariExecutableFragment(calamari, customCalamariExecutable);
            var pathsFragment = string.Join("\r\n", tools.Select(GetPackageCheckFragment));
            var pathFragment = GetPathFragment(tools);

            // $variablePassword is filled at run time by the template's argument loop, which
            // strips -variablePassword and its value from the positional parameters.
            var toolArgs = $"{calamari.Package.Launcher} \"$CalamariExecutablePath\" {toolCommand} {varWithArgs} -variablesPassword=$variablePassword";

            // Example: with a container and the flag false, Calamari runs under docker run and
            // cancel uses a plain kill; with the flag true, or with no container, setsid is used
            // when supported and cancel signals the process group.
            var isRunningDockerContainer = actionContainer != null && !disableRunInDockerContainer;
            var dockerCommand = actionContainer != null ? GenerateDockerCommand(actionContainer) : "";
            // Callers must pass non-null target details, since SupportsSetSid is read
            // unconditionally. In the template, PreconditionFailed collects failures from the
            // Calamari and package checks, and the script exits 1 only after every check has
            // printed its message. Each tool's install.sh is made executable and sourced only when
            // ls finds it. Under setsid Calamari leads its own process group, so kill -- -PID
            // reaches its children too.
            var supportsSetSid = executionTargetDetails!.SupportsSetSid;

            //used Unix line endings in the \n below. Otherwise tentacle will choke on these
            var script =
                $@"#!/bin/bash

verbose() {{
    echo ""##octopus[stdout-verbose]""
    echo ""$*""
    echo ""##octopus[stdout-default]""
}}

encode_servicemessagevalue ()
{{
	echo -n ""$1"" | openssl enc -base64 -A
}}

trap ""cancel"" SIGTERM

cancel() {{
    verbose ""Terminating Calamari PID $CALAMARI_PID""
    {(isRunningDockerContainer || !supportsSetSid ? "kill $CALAMARI_PID" : "kill -- -$CALAMARI_PID")}
    exit 1
}}

POSITIONAL=()
while [[ $# -gt 0 ]]
do
key=""$1""

case $key in
    -variablePassword)
    variablePassword=""$2""
    shift # past argument
    shift # past value
    ;;
    *)    # unknown option
    POSITIONAL+=(""$1"") # save it in an array for later
    shift # past argument
    ;;
esac
done
set -- ""${{POSITIONAL[@]}}"" # restore positional parameters

PreconditionFailed=0

{calamariExecutableFragment}

{pathsFragment}

if [ ""${{PreconditionFailed}}"" -ne ""0"" ]; then
exit 1
fi

{pathFragment}

chmod +x ""$CalamariExecutablePath""
{tools.Aggregate(string.Empty, (chmodScript, tool) =>
    {
        var modulePath = GetPackageFolder(tool, PackageFolderUsage.InliningInScript) + "/install.sh";
        return $"{chmodScript}ls \"{modulePath}\" &>/dev/null && chmod +x \"{modulePath}\" && . \"{modulePath}\"{Environment.NewLine}";
    })}


{(isRunningDockerContainer
    ? @$"verbose ""$(docker -v)""
{(!string.IsNullOrEmpty(dockerBuildCommand) ? $"\nverbose \"{dockerBuildCommand}\"\n{dockerBuildCommand} 2>&1" : "")}
verbose ""{dockerCommand}""
{dockerCommand}"
    : supportsSetSid ? "setsid " : string.Empty)}{toolArgs} &
CALAMARI_PID=$!
verbose ""Started Calamari PID $CALAMARI_PID""
HOST_PID=$$
echo ""##octopus[{BootstrapperServiceMessages.HostPid.MessageName} {BootstrapperServiceMessages.HostPid.PropertyName}='$( encode_servicemessagevalue ""$HOST_PID"" )']""
wait $CALAMARI_PID
";
            // In the docker branch the docker command ends with a line-continuation backslash, so
            // the appended toolArgs becomes the command run inside the image. The script then
            // reports the host shell's PID as a base64 service message and waits on Calamari.
            return CreateScriptCollection(script.EnsureUnixLineEndings());
        }

        /// <summary>
        /// Three cases. A non-empty customCalamariExecutable is used verbatim with no existence
        /// check. Otherwise a CalamariDirectoryPath environment variable, if set at run time,
        /// points to dir/ToolId/Executable, and the script exits at once if that file is missing.
        /// Failing both, the package folder must hold Success.txt, or DeploymentToolRequired is
        /// echoed and PreconditionFailed is set.
        /// </summary>
        ScriptCollection GetCalamariExecutableFragment(CalamariPackageVersion calamari, string? customCalamariExecutable)
        {
            var err = new ServiceMessage(BootstrapperServiceMessages.DeploymentToolRequired.MessageName,
                             new Dictionary<string, string>
                             {
                                 {BootstrapperServiceMessages.DeploymentToolRequired.FlavourIdProperty, calamari.ToolId}
                             })
                         .ToString();

            if (!string.IsNullOrEmpty(customCalamariExecutable))
            {
                return CreateScriptCollection(@"CalamariExecutablePath="""+customCalamariExecutable+@"""");
            }
            var packageFolder = GetPackageFolder(calamari, PackageFolderUsage.InliningInScript);
            return CreateScriptCollection(@$" 
if [[ ! -z ""${{CalamariDirectoryPath:-}}"" ]]; then
    CalamariExecutablePath=""${{CalamariDirectoryPath}}/{calamari.ToolId}/{calamari.Package.Executable}""
    if [[ ! -f ""${{CalamariExecutablePath}}"" ]]; then
            echo ""##octopus[stdout-error]""
            echo ""Unable To Find Calamari at ${{CalamariExecutablePath}}""
            exit 1
    else
        echo ""##octopus[stdout-warning]""
        echo ""Using custom Calamari provided by environment variable.""
        echo ""##octopus[stdout-verbose]""
        echo ""Calamari Path: ${{CalamariExecutablePath}}""
        echo ""##octopus[stdout-default]""
    fi
else
    if [[ -f ""{packageFolder}/Success.txt"" ]]; then
        CalamariExecutablePath=""{packageFolder}/{calamari.Package.Executable}""
    else
        echo {err.EscapeAndQuoteForBash()}
        PreconditionFailed=1    
    fi
fi");
        }

        /// <summary>
        /// ForToolExecution's check, PATH and install.sh lines, and GetModulePaths, all get folders
        /// through this virtual method, so an override changes all of them together.
        /// </summary>
        public virtual string GetPackageFolder(IDeploymentPackageVersion packageVer, PackageFolderUsage usage)
        {
            return GetPackageFolder(BashPaths, packageVer.PackageId, packageVer.Version);
        }

        /// <summary>
        /// Example: TentacleHome "/home/t", packageId "Calamari" and version "1.0.0" give
        /// "/home/t/Tools/Calamari/1.0.0".
        /// </summary>
        public static string GetPackageFolder(IBashPaths paths, string packageId, string packageVersion)
        {
            return $"{paths.TentacleHome}/Tools/{packageId}/{packageVersion}";
        }

        static string GetBootstrapperUsedServiceMessage()
        {
            return new ServiceMessage(BootstrapperServiceMessages.BootstrapperUsed.MessageName,
                                  new Dictionary<string, string>
                                  {
                                      {
                                          BootstrapperServiceMessages.BootstrapperUsed.BootstrapperNameProperty,
                                          BootstrapperName
                                      }
                                  })
                              .ToString()
                              .EscapeAndQuoteForBash();
        }

        /// <summary>
        /// Emits one line: if ls cannot find the Success.txt marker, it echoes
        /// DeploymentToolRequired with the tool id and sets PreconditionFailed without exiting, so
        /// later checks still run.
        /// </summary>
        public ScriptCollection GetPackageCheckFragment(IDeploymentPackageVersion packageVer)
        {
            var packageFolder = GetPackageFolder(packageVer, PackageFolderUsage.InliningInScript);

            var err = new ServiceMessage(BootstrapperServiceMessages.DeploymentToolRequired.MessageName,
                             new Dictionary<string, string>
                             {
                                 {BootstrapperServiceMessages.DeploymentToolRequired.FlavourIdProperty, packageVer.ToolId}
                             })
                         .ToString();

            return CreateScriptCollection($"ls \"{packageFolder}/Success.txt\" &>/dev/null || {{ echo  {err.EscapeAndQuoteForBash()}; PreconditionFailed=1; }}");
        }

        /// <summary>
        /// Returns one path per BootstrapperModulePaths entry, so entry "a.sh" under folder F gives
        /// "F/a.sh"; the folder is requested with AddingToVariables usage, not InliningInScript.
        /// </summary>
        public IReadOnlyList<string> GetModulePaths(DeploymentToolPackageVersion deploymentToolPackageVersion)
        {
            return deploymentToolPackageVersion.Package.BootstrapperModulePaths
                                    .Select(n => GetPackageFolder(deploymentToolPackageVersion, PackageFolderUsage.AddingToVariables) + "/" + n)
                                    .ToArray();
        }

        /// <summary>
        /// Only tools flagged AddToPath contribute. Two such tools give PATH=$PATH:"F1":"F2",
        /// appended after the existing PATH, and none gives an empty string.
        /// </summary>
        string GetPathFragment(IReadOnlyList<DeploymentToolPackageVersion> tools)
        {
            var modulesWithPath = tools.Where(t => t.Package.Tool.AddToPath).ToArray();

            if (modulesWithPath.None())
                return "";

            var pathFragments = string.Join(":", modulesWithPath.Select(p => "\"" + GetPackageFolder(p, PackageFolderUsage.InliningInScript) + "\""));
            return "PATH=$PATH:" + pathFragments;
        }

        private static ScriptCollection CreateScriptCollection(string script)
        {
            return new ScriptCollection(Octopus.Variables.ScriptSyntax.Bash, script);
        }

        private string GenerateDockerCommand(ActionContainerDetails actionContainer)
        {
            // Each volume becomes ' -v "p:p" \' on its own line, default volumes first, so the
            // continuation backslashes keep docker run on one logical command.
            var volumes = DefaultMappedVolumes.Concat(additionalContainerVolumesToMap ?? Array.Empty<string>())
                .Select(volume => @$" -v ""{volume}:{volume}"" \");

            // --entrypoint='' clears the image entrypoint so the appended launcher command runs as
            // given; --rm removes the container on exit and -w keeps the host working directory.
            return $"""
                    docker run --entrypoint='' --rm \
                     --env TentacleHome="{BashPaths.TentacleHome}" \
                     -w "$(pwd)" {actionContainer.Options} \
                    {string.Join(Environment.NewLine, volumes)}
                     {actionContainer.Image} \
                     
                    """;
        }
    }
}
