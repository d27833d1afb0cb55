/*
 * Installs tool packages on bash-based targets by uploading the tar.gz package together with a
 * generated bash script that the target runs. GetToolExtractionScripts fixes the upload path
 * inside the bash working directory and uses a feature toggle to choose one of two script
 * variants. Extract wraps the package stream with progress reporting, attaches it as a script file
 * at that path, and runs the command with full isolation under a mutex named after the package id.
 * Both scripts exit early when Success.txt already exists. Otherwise they extract the tarball,
 * write the marker, delete older version-named sibling folders and remove a legacy tool directory.
 * The staging variant extracts into a temporary folder and moves it into place, so the final
 * location never holds a half-extracted tool.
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
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction
{
    public class ExtractViaBashToolExtractionStrategy : IToolExtractionStrategy
    {
        /// <summary>
        /// Read once when the object is built. It is used both as the script's working directory
        /// and as the folder that receives the uploaded tarball.
        /// </summary>
        private readonly string extractionLocation;
        private readonly UseStagingDirectoriesForBashToolInstallationFeatureToggle.Resolved useStagingDirectoriesForBashToolInstallationFeatureToggle;

        public ExtractViaBashToolExtractionStrategy(IBashPaths bashPaths, UseStagingDirectoriesForBashToolInstallationFeatureToggle.Resolved useStagingDirectoriesForBashToolInstallationFeatureToggle)
        {
            extractionLocation = bashPaths.WorkingDirectory;
            this.useStagingDirectoriesForBashToolInstallationFeatureToggle = useStagingDirectoriesForBashToolInstallationFeatureToggle;
        }

        public string Name => GetType().FullName;

        public CompressionType ToolCompressionType => CompressionType.TarGz;

        public ToolExtractionScripts GetToolExtractionScripts(IBootstrapperScriptGenerator bootstrapperScriptGenerator, IDeploymentPackageVersion package, OctoDiffPackageVersion octoDiff, PreviouslyAcquiredPackageVersion prev)
        {
            // Example: with working directory "/tmp/work" and IdAndVersion "X", the upload path is
            // "/tmp/work/X.tar.gz".
            var packageFilename = $"{extractionLocation}/{package.IdAndVersion}.tar.gz";
            var location = bootstrapperScriptGenerator.GetPackageFolder(package, usage: PackageFolderUsage.InliningInScript);

            ScriptCollection scripts = useStagingDirectoriesForBashToolInstallationFeatureToggle.Value
                                           ? GetScriptUsingStagingDirectories(location, package, packageFilename)
                                           : GetScript(location, package, packageFilename);

            // The filename is returned with the scripts so that Extract uploads the file to the
            // same path the script later reads.
            return new ToolExtractionScripts(scripts, packageFilename);
        }

        public async Task<ScriptResult> Extract(IExecutionTarget executionTarget, IExecuteScriptCommandBuilderFactory executeScriptCommandBuilderFactory, IBootstrapperScriptGenerator bootstrapperScriptGenerator, IDeploymentPackageVersion package, Stream stream, Action<int> progress, SpaceId spaceId, ServerTaskId serverTaskId, ITaskLog taskLog, ScriptOutputActionHandler scriptOutputActionHandler, OctoDiffPackageVersion octoDiff, PreviouslyAcquiredPackageVersion? previouslyAcquiredPackage, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity(name: $"{nameof(ExtractViaBashToolExtractionStrategy)}.{nameof(Extract)}");
            var toolExtractionScripts = GetToolExtractionScripts(bootstrapperScriptGenerator, package, octoDiff, previouslyAcquiredPackage);
            
            // Progress is reported as the package bytes stream to the target.
            var packageStream = stream.ToDataStreamWithProgressReporting(progress);
            var packageFile = new ScriptFile(toolExtractionScripts.PackageFilename, packageStream);
            
            // With full isolation and the package id as mutex name, installs of the same tool on
            // one target are intended to run one at a time.
            var executeScriptCommand = executeScriptCommandBuilderFactory.Create()
                                                                         .WithScriptFile(packageFile)
                                                                         .WithFullIsolationLevel()
                                                                         .WithIsolationMutexName(package.PackageId);
            
            // A previously acquired package is never used for a diff here. The full package is
            // always sent, and only a warning is logged.
            if (previouslyAcquiredPackage != null)
            {
                taskLog.Warn("Tooling diff transmission is not yet available for bash based targets.");
            }

            return await executionTarget.Execute(executeScriptCommand, toolExtractionScripts.Scripts, false, taskLog, scriptOutputActionHandler, cancellationToken);
        }

        /// <summary>
        /// The staging folder is created with mktemp beside the final location, so the later mv
        /// stays within one parent folder. If the location already exists, mv puts staging inside
        /// it. The script detects that nested folder: it keeps the existing install when that has
        /// Success.txt and exits 1 when it does not. Cleanup deletes only version-named siblings
        /// that contain Success.txt, so other installs that are still staging and incomplete
        /// folders survive.
        /// </summary>
        private ScriptCollection GetScriptUsingStagingDirectories(string location, IDeploymentPackageVersion package, string packageFilename)
        {
            
            // The chown probe decides whether tar gets --no-same-owner. extract_exit holds the
            // result of "tar && touch", so it is nonzero if either step fails. Sibling example:
            // "/t/X/1.0.0-beta" matches the version regex, but "/t/X/staging.1.0.0.ab12" does not,
            // because the last path segment must start with digits. For location
            // "/w/Tools/X/1.2.3", the final rm targets the legacy directory under "/w".
            // EnsureUnixLineEndings strips carriage returns, which bash would otherwise keep as
            // part of commands and paths.
            return new ScriptCollection(ScriptSyntax.Bash, @$"#!/bin/bash

echo ""##octopus[stdout-verbose]""
cd ""{extractionLocation}""
echo ""Current directory is $(pwd)""

toolDescription=""{package.PackageId} {package.Version}""
location=""{location}""
packageFilename=""{packageFilename}""

# If 'Success.txt' file already exists then its been installed correctly
ls ""$location/Success.txt"" &>/dev/null && echo ""$toolDescription already extracted to $location"" && exit 0

locationBase=$(basename ""$location"")

# Directory for this tool
toolDir=$(dirname ""$location"")
mkdir -p ""$toolDir"" || exit 1

# Create a unique staging directory
staging=$(mktemp -d ""$toolDir/staging.$locationBase.XXXXXX"")

# Certain filesystems (EFS access points) do not allow for chown-ing things
# To test whether we can `chown` to the current user, we create a file and try doing it
# If we can't, then we use the --no-same-owner flag on tar, which will extract the files and not run any `chown` operation
touch ""$staging/chown-test.txt""
if ! chown $(id -u) ""$staging/chown-test.txt"" 2> /dev/null
then 
    # extract tar with no-same-owner as we cannot chown, then create 'Success.txt' file
    tar --no-same-owner --no-same-permissions -zxf ""$packageFilename"" -C ""$staging"" && touch ""$staging/Success.txt""
else
    # extract tar, create 'Success.txt' file
    tar --no-same-permissions -zxf ""$packageFilename"" -C ""$staging"" && touch ""$staging/Success.txt""
fi
extract_exit=$?

# Remove the test file
rm ""$staging/chown-test.txt""

if [ $extract_exit -eq 0 ]; then
   mv ""$staging"" ""$location""
   mv_exit=$?
   if [ $mv_exit -ne 0 ]; then
       echo ""Unexpected error moving $staging to $location. Exit code: $mv_exit""
       rm -rf ""$staging"" || echo ""Warning: Failed to clean up staging directory at $staging""
       if [ -f ""$location/Success.txt"" ]; then
           echo ""Tool already installed at $location - using existing installation""
           exit 0
       fi
       exit 1
   fi
   # Check if we moved into the correct location
   nestedStaging=""$location/$(basename ""$staging"")""
   if [ -d ""$nestedStaging"" ]; then
       if [ -f ""$location/Success.txt"" ]; then
           rm -rf ""$nestedStaging"" || echo ""Warning: Failed to clean up nested staging directory at $nestedStaging""
           echo ""Tool already installed at $location - using existing installation""
           exit 0
       fi
       echo ""Unexpected state - $location already exists, but is missing Success.txt""
       exit 1
   fi
   echo ""Extracted $toolDescription to $location""
else
   rm -rf ""$staging"" 2>/dev/null || echo ""Warning: Failed to clean up staging directory at $staging""
   echo ""Could not extract $packageFilename to $staging""
   exit 1
fi

# Only clean up if we were successful
if [ -f ""$location/Success.txt"" ]; then
   # Clean up old versions of this tool
   # Note: if multiple concurrent versions of the tool are requested, the tool
   # installation loop should eventually resolve the inconsistency.
   parent=$(dirname ""$location"")
   for dir in ""$parent""/*; do
       # Skip our current installation
       [ ""$dir"" = ""$location"" ] && continue
       
       # Only delete directories that:
       # 1. Match the version pattern (E.g. tool-1.0.0)
       # 2. Have a Success.txt file indicating a complete installation
       if [[ ""$dir"" =~ /[0-9]+\.[0-9]+\.[0-9]+[^/]*$ ]] && [ -f ""$dir/Success.txt"" ]; then
           rm -rf ""$dir"" || echo ""Warning: Failed to clean up old tool directory at $dir""
       fi
   done
   
   # remove the Calamari directory that is no longer used
   rm -rf ""$(dirname $(dirname $parent))/Calamari""
fi
".EnsureUnixLineEndings());
        }

        /// <summary>
        /// This variant extracts straight into the final location. A failed extraction leaves files
        /// there but no Success.txt, so the next run extracts again over them. Its cleanup deletes
        /// every version-named sibling, whether or not it holds Success.txt.
        /// </summary>
        private ScriptCollection GetScript(string location, IDeploymentPackageVersion package, string packageFilename)
        {
            // The pipeline lists siblings, drops the exact current location with "grep -v", keeps
            // names that start with a dotted three-part version, and removes each remaining one
            // with rm -rf. Example: with "/t/X/2.0.0" current, "/t/X/1.9.0" is removed and
            // "/t/X/2.0.0" is kept.
            return new ScriptCollection(ScriptSyntax.Bash, @$"#!/bin/bash

echo ""##octopus[stdout-verbose]""
cd ""{extractionLocation}""
echo ""Current directory is $(pwd)""

toolDescription=""{package.PackageId} {package.Version}""
location=""{location}""
packageFilename=""{packageFilename}""

# If 'Success.txt' file already exists then its been installed correctly
ls ""$location/Success.txt"" &>/dev/null && echo ""$toolDescription already extracted to $location"" && exit 0

# ensure the target location exists
mkdir -p ""$location"" || exit 1

# Certain filesystems (EFS access points) do not allow for chown-ing things
# To test whether we can `chown` to the current user, we create a file and try doing it
# If we can't, then we use the --no-same-owner flag on tar, which will extract the files and not run any `chown` operation
touch ""$location/chown-test.txt""
if ! chown $(id -u) ""$location/chown-test.txt"" 2> /dev/null
then 
    # extract tar with no-same-owner as we cannot chown, then create 'Success.txt' file
    tar --no-same-owner --no-same-permissions -zxf ""$packageFilename"" -C ""$location"" && touch ""$location/Success.txt""
else
    # extract tar, create 'Success.txt' file
    tar --no-same-permissions -zxf ""$packageFilename"" -C ""$location"" && touch ""$location/Success.txt""
fi
extract_exit=$?

# Remove the test file
rm ""$location/chown-test.txt""

if [ $extract_exit -eq 0 ]
then
    echo ""Extracted $toolDescription to $location""
else
    echo ""Could not extract $packageFilename to $location""
    exit 1
fi

# remove previous versions of this tool
parent=$(dirname ""$location"")
ls -d ""$parent""/* | grep -v ""^$location$"" | grep -E ""/[0-9]+\.[0-9]+\.[0-9]+[^/]*$"" | xargs -L1 rm -rf

# remove the Calamari directory that is no longer used
rm -rf ""$(dirname $(dirname $parent))/Calamari""  
".EnsureUnixLineEndings());
        }
    }
}
