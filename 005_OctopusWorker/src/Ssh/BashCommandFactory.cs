/*
 * Builds the StartScriptCommand objects that a worker sends to an SSH target: each is a bash
 * script body plus any files to upload, run by invoking /bin/bash. Most methods load an embedded
 * script template through GetCommandScript, which fills in the Tentacle path exports, precondition
 * checks, Calamari version and location, and optional variable declarations. Each method then
 * fills its own {{...}} placeholders through the builder. Docker operations and the Docker branch
 * of DownloadPackage go through RunScript, so they share its bootstrapping and isolation rules.
 * Health checks and Calamari extraction take full isolation, deployments take full isolation
 * unless the deployment mutex is bypassed, and download, clean, delta, find and transfer run with
 * no isolation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Halibut;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables.Special;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using Octopus.Worker.Scripting.Bootstrappers;
using Octopus.Worker.Tentacles;
using Octostache;

namespace Octopus.Worker.Ssh
{
    public class BashCommandFactory : CommandFactory, IBashCommandFactory, IPackageStagingCommandFactory, IPackageDeploymentCommandFactory
    {
        /// <summary>
        /// The interpreter used both to run uploaded scripts and as the binary the health check
        /// probes for.
        /// </summary>
        public const string BashShellCommand = "/bin/bash";

        readonly ILog log = Log.Octopus();
        readonly IApplicationInstanceSelector applicationInstance;
        readonly SshPaths sshPaths;
        readonly DockerScriptBuilder dockerScriptBuilder;
        readonly ITaskContext taskContext;

        public BashCommandFactory(IApplicationInstanceSelector applicationInstance, IBundledPackageStore bundledPackageStore, SshPaths sshPaths, DockerScriptBuilder dockerScriptBuilder, ITaskContext taskContext) : base(bundledPackageStore)
        {
            this.applicationInstance = applicationInstance;
            this.sshPaths = sshPaths;
            this.dockerScriptBuilder = dockerScriptBuilder;
            this.taskContext = taskContext;
        }

        public StartScriptCommand HealthCheck(string customScript, VariableCollection variables)
        {
            // The health check script is uploaded into the per-task working directory, and the
            // command body runs it from there.
            var healthCheckScriptFile = sshPaths.BuildPath(sshPaths.WorkingDirectory, "health-check.sh");

            // Redirecting stderr to /dev/null and then stdout to stderr throws away the version
            // output. If bash is missing, the subshell prints a message to stderr and exits 1,
            // which makes $? non-zero, so the command exits with 127 before the health check file
            // is run.
            var checkBashIsInstalled = string.Format("{0} --version 2>/dev/null 1>&2 || (echo  >&2 \"{0} shell missing.\" && exit 1); if test \"$?\" -ne 0; then exit 127; fi;", BashShellCommand);
            var runHealthCheckScript = string.Format("{0} \"{1}\"", BashShellCommand, healthCheckScriptFile);

            // The probe comes first on its own line, so the uploaded file is run only after bash
            // is known to exist.
            var healthCheckScript = string.Format("{0}\n{1}", checkBashIsInstalled, runHealthCheckScript);

            // The file body is the health-check.sh template with no precondition checks, the given
            // custom script and the given variables declared, converted to Unix line endings
            // before upload.
            var file = new ScriptFile(healthCheckScriptFile, DataStream.FromString(PlatformTextFormatter.ToUnixString(GetCommandScript("health-check.sh", NoPreconditionChecks, customScript, variables))));

            // Full isolation with the health-check mutex timeout keeps the check from overlapping
            // other isolated scripts on the same endpoint.
            return new StartScriptCommandBuilder()
                    .WithScriptBody(healthCheckScript)
                    .WithIsolation(ScriptIsolationLevel.FullIsolation)
                    .WithMutexTimeout(WorkerScriptMutexTimeouts.HealthCheck)
                    .WithFiles(file)
                    .InvokeWithBash(sshPaths , taskContext);

        }

        public StartScriptCommand DownloadPackage(string packageId, string packageVersion, IFeed feed, IEnumerable<ITargetPreconditionCheck> preconditionChecks, PackageCachePolicy packageCachePolicy = PackageCachePolicy.UseCache)
        {
            // A Docker image is pulled by filling the docker-pull.sh template and running it as an
            // ordinary bash script with an empty variable manifest.
            var dockerFeed = feed as DockerFeed;
            if (dockerFeed != null)
            {
                var dockerPullScript = dockerScriptBuilder.Pull(LoadScript("docker-pull.sh"), packageId, packageVersion, dockerFeed);
                return RunScript(dockerPullScript, ScriptSyntax.Bash, new TargetManifest(new VariableCollection()), preconditionChecks);
            }

            var nuGetFeed = feed as NuGetFeed;
            if (nuGetFeed != null)
            {
                // NuGet feeds hand the download to Calamari on the target; an optional argument
                // becomes an empty string, so its placeholder drops out of the command line.
                return new StartScriptCommandBuilder()
                    .WithScriptBody(GetCommandScript("calamari-download-package.sh", preconditionChecks))
                    .WithReplacementInScriptBody("{{PackageId}}", packageId)
                    .WithReplacementInScriptBody("{{PackageVersion}}", packageVersion)
                    .WithReplacementInScriptBody("{{FeedId}}", nuGetFeed.Id)
                    .WithReplacementInScriptBody("{{FeedUri}}", nuGetFeed.FeedUri)
                    .WithReplacementInScriptBody("{{DownloadAttempts}}", nuGetFeed.DownloadAttempts.ToString())
                    .WithReplacementInScriptBody("{{DownloadRetryBackoffSeconds}}", nuGetFeed.DownloadRetryBackoffSeconds.ToString())
                    .WithReplacementInScriptBody("{{FeedUsername}}", !string.IsNullOrWhiteSpace(nuGetFeed.Username) ? string.Format("-feedUsername {0}", QuoteForBash(nuGetFeed.Username)) : string.Empty)
                    .WithReplacementInScriptBody("{{FeedPassword}}", !string.IsNullOrWhiteSpace(nuGetFeed.Password) ? string.Format("-feedPassword {0}", QuoteForBash(nuGetFeed.Password)) : string.Empty)
                    .WithReplacementInScriptBody("{{ForcePackageDownload}}", packageCachePolicy == PackageCachePolicy.AlwaysDownload ? "-forcePackageDownload" : string.Empty)
                    .WithIsolation(ScriptIsolationLevel.NoIsolation)
                    .InvokeWithBash(sshPaths, taskContext);
            }

            // Any feed that is neither a DockerFeed nor a NuGetFeed ends here, and the message
            // names its runtime type.
            throw new NotSupportedException(string.Format("The feed type '{0}' is not supported for downloading directly via Calamari.", feed.GetType().Name));
        }

        public StartScriptCommand RunScript(string script, ScriptSyntax syntax, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // The user script is written into the working directory with the extension its syntax
            // reports, and the template's {{ScriptFile}} placeholder is pointed at that path.
            var file = sshPaths.BuildPath(sshPaths.WorkingDirectory, "script." + syntax.GetExtension());
            return new StartScriptCommandBuilder()
                .WithBootstrappedScript(GetCommandScript("calamari-run-script.sh", preconditionChecks), script, syntax, sshPaths, "script")
                .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                .WithReplacementInScriptBody("{{ScriptFile}}", file)
                .WithTargetManifest(targetManifest, sshPaths)
                .InvokeWithBash(sshPaths, taskContext);
        }

        public StartScriptCommand RunScriptFromPackage(StagedPackage stagedPackage, string scriptFileName, string scriptParameters, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // Runs a script that lives inside an already staged package; {{Work}} tells the
            // template where the per-task working directory is, and the parameters are turned into
            // a bash-ready value.
            return new StartScriptCommandBuilder()
                .WithScriptBody(GetCommandScript("calamari-run-script-from-package.sh", preconditionChecks))
                .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                .WithReplacementInScriptBody("{{Work}}", sshPaths.WorkingDirectory)
                .WithReplacementInScriptBody("{{ScriptFile}}", scriptFileName)
                .WithReplacementInScriptBody("{{PackageFile}}", stagedPackage.FullPathOnRemoteMachine)
                .WithReplacementInScriptBody("{{ScriptParameters}}", ScriptParametersPlaceholder.ValueForBash(scriptParameters))
                .WithTargetManifest(targetManifest, sshPaths)
                .InvokeWithBash(sshPaths, taskContext);
        }

        public StartScriptCommand ExtractCalamariPackage(Stream calamariPackageFile)
        {
            // The archive is uploaded with the command as calamari.<CalamariVersion>.tar.gz in the
            // working directory, and the template is given that location to extract from.
            var filename = sshPaths.BuildPath(sshPaths.WorkingDirectory, string.Format("calamari.{0}.tar.gz", CalamariVersion));
            return new StartScriptCommandBuilder()
                .WithScriptBody(GetCommandScript("extract-calamari-package.sh", NoPreconditionChecks))
                .WithReplacementInScriptBody("{{CalamariPackageLocation}}", filename)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithFiles(new ScriptFile(filename, DataStream.FromStream(calamariPackageFile)))
                .InvokeWithBash(sshPaths, taskContext);
        }

        public StartScriptCommand DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // Docker run, network and stop each fill their own template through
            // DockerScriptBuilder and then go through RunScript, so they get the same bootstrap
            // and mutex rules as user scripts.
            var dockerRunScript = dockerScriptBuilder.Run(LoadScript("docker-run.sh"), stagedPackage, targetManifest);
            return RunScript(dockerRunScript, ScriptSyntax.Bash, targetManifest, preconditionChecks);
        }

        public StartScriptCommand DockerNetwork(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var dockerNetworkScript = dockerScriptBuilder.Network(LoadScript("docker-network.sh"), targetManifest);
            return RunScript(dockerNetworkScript, ScriptSyntax.Bash, targetManifest, preconditionChecks);
        }

        public StartScriptCommand DockerStop(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var dockerStopScript = dockerScriptBuilder.Stop(LoadScript("docker-stop.sh"), targetManifest);
            return RunScript(dockerStopScript, ScriptSyntax.Bash, targetManifest, preconditionChecks);
        }

        public StartScriptCommand DeployPackage(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            return new StartScriptCommandBuilder()
                .WithScriptBody(GetCommandScript("calamari-deploy-package.sh", preconditionChecks))
                .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                .WithReplacementInScriptBody("{{PackageFile}}", stagedPackage.FullPathOnRemoteMachine)
                .WithTargetManifest(targetManifest, sshPaths)
                .InvokeWithBash(sshPaths, taskContext);
        }

        public StartScriptCommand Clean(string retentionPolicySet, RetentionUnit unit, int quantity, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            return new StartScriptCommandBuilder()
                .WithScriptBody(GetCommandScript("calamari-clean.sh", preconditionChecks))
                .WithReplacementInScriptBody("{{RetentionPolicySet}}", retentionPolicySet)
                .WithReplacementInScriptBody("{{DaysOrReleasesOption}}", unit == RetentionUnit.Days ? "days" : "releases")
                .WithReplacementInScriptBody("{{DaysOrReleasesValue}}", quantity.ToString())
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .InvokeWithBash(sshPaths, taskContext);

        }

        public StartScriptCommand ApplyDelta(StoredPackage nearestLocalPackage, Stream packageDeltaFile, string fullPathOnRemoteMachine, string deltaFileName, string newFileName, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // The delta stream is uploaded into the working directory under the given name, while
            // the basis package is already on the remote machine; the expected hash of the basis
            // comes from the nearest local package.
            var newDeltaFile = sshPaths.BuildPath(sshPaths.WorkingDirectory, deltaFileName);
            return new StartScriptCommandBuilder()
                .WithScriptBody(GetCommandScript("calamari-apply-package-delta.sh", preconditionChecks))
                .WithReplacementInScriptBody("{{BasisFile}}", fullPathOnRemoteMachine)
                .WithReplacementInScriptBody("{{FileHash}}", nearestLocalPackage.Hash)
                .WithReplacementInScriptBody("{{DeltaFile}}", newDeltaFile)
                .WithReplacementInScriptBody("{{NewFile}}", newFileName)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithFiles(new ScriptFile(newDeltaFile, DataStream.FromStream(packageDeltaFile)))
                .InvokeWithBash(sshPaths, taskContext);
        }

        public StartScriptCommand FindPackage(string packageId, string packageVersion, string packageHash, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // Id, version and hash are substituted as given, with no bash quoting, so they reach
            // the template text unchanged.
            return new StartScriptCommandBuilder()
                .WithScriptBody(GetCommandScript("calamari-find-package.sh", preconditionChecks))
                .WithReplacementInScriptBody("{{PackageId}}", packageId)
                .WithReplacementInScriptBody("{{PackageVersion}}", packageVersion)
                .WithReplacementInScriptBody("{{PackageHash}}", packageHash)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .InvokeWithBash(sshPaths, taskContext);

        }

        public StartScriptCommand TransferPackage(string filePath, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks, bool useCalamari = false)
        {
            // With useCalamari, the Calamari transfer script does the work; it gets the target
            // manifest and the current task id.
            if (useCalamari)
            {
                return new StartScriptCommandBuilder()
                    .WithScriptBody(GetCommandScript("calamari-transfer-package.sh", preconditionChecks))
                    .WithIsolation(ScriptIsolationLevel.NoIsolation)
                    .WithTargetManifest(targetManifest, sshPaths)
                    .WithTaskId(taskContext.TaskId)
                    .InvokeWithBash(sshPaths, taskContext);
            }

            // Otherwise a plain script is built straight from transfer-package.sh, with the
            // destination directory and original file name read from the manifest variables. It
            // skips GetCommandScript, so no Tentacle path exports or precondition checks are
            // added.
            var variables = targetManifest.GetVariables();
            var transferLocation = variables.Get(SpecialVariables.Action.Package.TransferPath);
            var originalFileName = variables.Get(SpecialVariables.Action.Package.OriginalFileName);

            var script = new StringBuilder(LoadScript("transfer-package.sh"))
                .Replace("{{TransferDirectory}}", transferLocation)
                .Replace("{{OriginalFilePath}}", filePath)
                .Replace("{{FileName}}", originalFileName)
                .Replace(WindowsNewLine, "\n")
                .ToString();
            return new StartScriptCommandBuilder()
                .WithScriptBody(script)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .InvokeWithBash(sshPaths, taskContext);
        }

        /// <summary>
        /// Loads a named template and fills the placeholders that every command shares. The
        /// line-ending conversion runs last, so line breaks from the added text are normalised too,
        /// such as the Environment.NewLine that AppendLine writes.
        /// </summary>
        string GetCommandScript(string fileName, IEnumerable<ITargetPreconditionCheck> preconditionChecks, string customScript = null, VariableCollection variables = null)
        {
            var environmentVariables = new StringBuilder();
            // Values are wrapped in double quotes, so $HOME inside the SshPaths values expands on
            // the target while spaces stay inside one value.
            environmentVariables.AppendLine(string.Format("export {0}=\"{1}\"", "TentacleHome", sshPaths.TentacleHome));
            environmentVariables.AppendLine(string.Format("export {0}=\"{1}\"", "TentacleApplications", sshPaths.TentacleApplications));
            environmentVariables.AppendLine(string.Format("export {0}=\"{1}\"", "TentacleJournal", sshPaths.TentacleJournal));
            environmentVariables.AppendLine(string.Format("export {0}=\"{1}\"", "TentacleInstanceName", applicationInstance.GetCurrentInstance().InstanceName));

            // Variable declarations are built only when a collection is passed; with null the
            // preamble is null, and StringBuilder.Replace then removes the placeholder.
            var variablePreamble = variables == null ? null : BashBootstrapper.DeclareVariables(ScriptBootstrapper.ToDictionary(variables));

            return new StringBuilder(LoadScript(fileName))
                .Replace("{{EnvironmentVariables}}", environmentVariables.ToString())
                .Replace("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, "\n") ?? "")
                .Replace("{{CalamariVersion}}", CalamariVersion)
                .Replace("{{CalamariLocation}}", sshPaths.CalamariInstallPath)
                .Replace("{{VariableDeclarations}}", variablePreamble)
                .Replace("{{MachinePolicyCustomScript}}", customScript)
                .Replace(WindowsNewLine, "\n").ToString();
        }

        /// <summary>
        /// Wraps a value in single quotes and turns each embedded quote into '\'' to close, escape
        /// and reopen the quoting; O'Brien becomes 'O'\''Brien'.
        /// </summary>
        static string QuoteForBash(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
        }
    }
}
