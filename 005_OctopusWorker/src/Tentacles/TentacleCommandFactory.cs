/*
 * Builds StartScriptCommand objects that tell a Tentacle which PowerShell script to run. Each
 * method loads a named script template, fills its {{...}} placeholders and picks the isolation
 * level, mutex timeout, target manifest and any attached upload stream. Most methods target
 * Calamari and fill {{CalamariVersion}} and usually {{PreconditionCheck}}. The Docker methods let
 * DockerScriptBuilder render a template, then pass the text through RunScript, which wraps it in
 * the CalamariRunScript.ps1 bootstrapper. Isolation is none for checks, downloads, delta
 * application, package lookup, cleaning and inline transfers; full for Calamari extraction and
 * Tentacle upgrade steps; otherwise full unless the manifest's variables bypass the deployment
 * mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Halibut;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Tasks;
using Octopus.Variables.Special;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using Octopus.Worker.Scripting.Bootstrappers;

namespace Octopus.Worker.Tentacles
{
    public class TentacleCommandFactory : CommandFactory, ITentacleCommandFactory, IPackageDeploymentCommandFactory, IPackageStagingCommandFactory
    {
        /// <summary>
        /// Renders the Docker run, network, stop and pull templates into plain script text that
        /// RunScript then wraps and sends like any other script.
        /// </summary>
        private readonly DockerScriptBuilder dockerScriptBuilder;
        /// <summary>
        /// Used only to stamp each built command with the current task id; every builder chain in
        /// this class ends with WithTaskId before Build.
        /// </summary>
        private readonly ITaskContext taskContext;
        /// <summary>
        /// Receives progress updates while the Calamari package, Tentacle package and delta file
        /// streams are uploaded.
        /// </summary>
        private readonly ILogWithContext log = Log.Octopus();

        /// <summary>
        /// The bundled package store goes straight to the base class; this class keeps only the
        /// Docker builder and the task context.
        /// </summary>
        public TentacleCommandFactory(IBundledPackageStore bundledPackageStore, DockerScriptBuilder dockerScriptBuilder, ITaskContext taskContext) : base(bundledPackageStore)
        {
            this.dockerScriptBuilder = dockerScriptBuilder;
            this.taskContext = taskContext;
        }

        /// <summary>
        /// The staged package and the caller's manifest only shape the rendered template. RunScript
        /// receives a new empty manifest, so the isolation decision is made against no variables.
        /// Because that manifest is not null, RunScript's no-profile default is not applied either.
        /// </summary>
        public StartScriptCommand DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            string commands = dockerScriptBuilder.Run(LoadScript("DockerRun.ps1"), stagedPackage, targetManifest);

            return RunScript(commands, ScriptSyntax.PowerShell, new TargetManifest(new VariableCollection()), preconditionChecks);
        }

        /// <summary>
        /// Works like DockerRun: the caller's manifest feeds only the network template, and
        /// RunScript gets an empty manifest.
        /// </summary>
        public StartScriptCommand DockerNetwork(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            string commands = dockerScriptBuilder.Network(LoadScript("DockerNetwork.ps1"), targetManifest);

            return RunScript(commands, ScriptSyntax.PowerShell, new TargetManifest(new VariableCollection()), preconditionChecks);
        }

        /// <summary>
        /// Unlike DockerRun and DockerNetwork, passes the caller's manifest on to RunScript. Its
        /// variables therefore drive both the rendered template and the isolation decision, and
        /// they travel with the command.
        /// </summary>
        public StartScriptCommand DockerStop(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            string commands = dockerScriptBuilder.Stop(LoadScript("DockerStop.ps1"), targetManifest);

            return RunScript(commands, ScriptSyntax.PowerShell, targetManifest, preconditionChecks);
        }

        /// <summary>
        /// The variable collection becomes a dictionary and then PowerShell declarations, filling
        /// {{VariableDeclarations}} ahead of the machine-policy custom script in the same body. No
        /// target manifest is attached and there is no isolation. The wait uses the health-check
        /// mutex timeout rather than a default.
        /// </summary>
        public StartScriptCommand HealthCheck(string customScript, VariableCollection variables)
        {
            var variableDeclarations = PowerShellBootstrapper.DeclareVariables(ScriptBootstrapper.ToDictionary(variables));

            var scriptBody = LoadScript("HealthCheck.ps1");
            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{LatestCalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{VariableDeclarations}}", variableDeclarations)
                .WithReplacementInScriptBody("{{MachinePolicyCustomScript}}", customScript)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithMutexTimeout(WorkerScriptMutexTimeouts.HealthCheck)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// VersionCheck.ps1 runs as the inner script of the CalamariRunScript.ps1 bootstrapper,
        /// with no isolation and the no-profile manifest from LaunchPowerShellWithNoProfile.
        /// </summary>
        public StartScriptCommand VersionCheck(IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var bootstrapScriptBody = LoadScript("CalamariRunScript.ps1");
            var scriptBody = LoadScript("VersionCheck.ps1");

            // When ConvertPreconditionsToScriptFragment returns null, the ?? "" still replaces
            // {{PreconditionCheck}}, with an empty string; the same pattern recurs in every method
            // that fills this placeholder.
            return new StartScriptCommandBuilder()
                .WithBootstrappedScript(bootstrapScriptBody, scriptBody, ScriptSyntax.PowerShell)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTargetManifest(LaunchPowerShellWithNoProfile())
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Chooses a script by the feed's runtime type. A DockerFeed gets a docker pull script and
        /// a NuGetFeed gets Calamari's download script. Any other type throws.
        /// </summary>
        public StartScriptCommand DownloadPackage(string packageId, string packageVersion, IFeed feed, IEnumerable<ITargetPreconditionCheck> preconditionChecks, PackageCachePolicy packageCachePolicy = PackageCachePolicy.Default)
        {
            var dockerFeed = feed as DockerFeed;
            if (dockerFeed != null)
            {
                // The pull script is rendered from the id, version and Docker feed, then sent
                // through RunScript with an empty manifest, like DockerRun.
                string commands = dockerScriptBuilder.Pull(LoadScript("DockerPull.ps1"), packageId, packageVersion, dockerFeed);

                return RunScript(commands, ScriptSyntax.PowerShell, new TargetManifest(new VariableCollection()), preconditionChecks);
            }
            var nugetFeed = feed as NuGetFeed;
            if (nugetFeed != null)
            {
                // Feed id, URI and the retry settings (attempt count and backoff seconds, as
                // decimal text) come from the NuGet feed. Non-blank credentials become a
                // -feedUsername or -feedPassword argument with each single quote doubled, which
                // keeps the value inside a PowerShell single-quoted literal: ab'c becomes
                // -feedUsername 'ab''c'. A null or whitespace credential leaves its placeholder
                // empty. Only ForceRedownload adds -forcePackageDownload.
                var scriptBody = LoadScript("CalamariDownloadPackage.ps1");

                return new StartScriptCommandBuilder()
                    .WithScriptBody(scriptBody)
                    .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                    .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                    .WithReplacementInScriptBody("{{PackageId}}", packageId)
                    .WithReplacementInScriptBody("{{PackageVersion}}", packageVersion)
                    .WithReplacementInScriptBody("{{FeedId}}", nugetFeed.Id)
                    .WithReplacementInScriptBody("{{FeedUri}}", nugetFeed.FeedUri)
                    .WithReplacementInScriptBody("{{DownloadAttempts}}", nugetFeed.DownloadAttempts.ToString())
                    .WithReplacementInScriptBody("{{DownloadRetryBackoffSeconds}}",
                        nugetFeed.DownloadRetryBackoffSeconds.ToString())
                    .WithReplacementInScriptBody("{{FeedUsername}}",
                        !string.IsNullOrWhiteSpace(nugetFeed.Username)
                            ? $"-feedUsername '{nugetFeed.Username.Replace("'", "''")}'"
                            : string.Empty)
                    .WithReplacementInScriptBody("{{FeedPassword}}",
                        !string.IsNullOrWhiteSpace(nugetFeed.Password)
                            ? $"-feedPassword '{nugetFeed.Password.Replace("'", "''")}'"
                            : string.Empty)
                    .WithReplacementInScriptBody("{{ForcePackageDownload}}", packageCachePolicy == PackageCachePolicy.ForceRedownload ? "-forcePackageDownload" : string.Empty)
                    .WithIsolation(ScriptIsolationLevel.NoIsolation)
                    .WithTaskId(taskContext.TaskId)
                    .Build();
            }

            // Reached for any feed that is neither DockerFeed nor NuGetFeed; the message names the
            // feed's runtime class.
            throw new NotSupportedException($"The feed type '{feed.GetType().Name}' is not supported for downloading directly via Calamari.");
        }

        /// <summary>
        /// General path for running an arbitrary script body in the given syntax inside the
        /// CalamariRunScript.ps1 bootstrapper. The Docker methods reach the Tentacle through this
        /// method too.
        /// </summary>
        public StartScriptCommand RunScript(string scriptBody, ScriptSyntax syntax, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // A null manifest is replaced with the no-profile manifest, so GetVariables below has
            // a collection to read and PowerShell starts without a profile. A non-null manifest is
            // used as given, even if empty.
            if (targetManifest == null)
            {
                targetManifest = LaunchPowerShellWithNoProfile();
            }

            var bootstrapScriptBody = LoadScript("CalamariRunScript.ps1");
            return new StartScriptCommandBuilder()
                .WithBootstrappedScript(bootstrapScriptBody, scriptBody, syntax)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// The package-specific template is the whole script body, with no outer bootstrapper. It
        /// receives the staged package's remote path and the script file name. The raw parameters
        /// go through ScriptParametersPlaceholder.ValueForPowerShell before substitution. Isolation
        /// follows the caller's manifest variables.
        /// </summary>
        public StartScriptCommand RunScriptFromPackage(StagedPackage stagedPackage, string scriptFileName, string scriptParameters, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var bootstrapScriptBody = LoadScript("CalamariRunScriptFromPackage.ps1");
            return new StartScriptCommandBuilder()
                .WithScriptBody(bootstrapScriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", this.ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{PackageFile}}", stagedPackage.FullPathOnRemoteMachine)
                .WithReplacementInScriptBody("{{ScriptFile}}", scriptFileName)
                .WithReplacementInScriptBody("{{ScriptParameters}}", ScriptParametersPlaceholder.ValueForPowerShell(scriptParameters))
                .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Attaches the stream as a file named from the version, so version 1.2.3 gives
        /// Calamari.1.2.3.nupkg, and logs upload progress. UsesCustomPackageDirectory is written as
        /// lowercase true or false for the script, and CalamariVersionsToKeep is inserted as is.
        /// Runs with full isolation.
        /// </summary>
        public StartScriptCommand ExtractCalamariPackage(Stream calamariPackageFile)
        {
            var bootstrapScriptBody = LoadScript("ExtractCalamariPackage.ps1");
            return new StartScriptCommandBuilder()
                .WithScriptBody(bootstrapScriptBody)
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{UsesCustomPackageDirectory}}", UsesCustomPackageDirectory ? "true" : "false")
                .WithReplacementInScriptBody("{{CalamariVersionsToKeep}}", CalamariVersionsToKeep)
                .WithFiles(new ScriptFile("Calamari." + CalamariVersion + ".nupkg", DataStream.FromStream(calamariPackageFile, p => log.UpdateProgress(p, "Uploading Calamari package"))))
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        public StartScriptCommand TentacleUpgradeBegin(string installId, Stream tentaclePackageFile, TargetManifest targetManifest)
        {
            // {{InstallId}} is replaced with a plain string Replace on the loaded template before
            // it becomes the inner script of the bootstrapper. All other placeholders go through
            // the builder.
            var bootstrapScriptBodyOuter = LoadScript("TentacleUpgradeBegin.ps1").Replace("{{InstallId}}", installId);
            var bootstrapScriptBody = LoadScript("CalamariRunScript.ps1");

            // Sends the Tentacle package as Tentacle.nupkg with progress logging and runs under
            // full isolation with the upgrade mutex timeout. No precondition fragment is filled
            // here.
            return new StartScriptCommandBuilder()
                .WithBootstrappedScript(bootstrapScriptBody, bootstrapScriptBodyOuter, ScriptSyntax.PowerShell)
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithFiles(new ScriptFile("Tentacle.nupkg", DataStream.FromStream(tentaclePackageFile, p => log.UpdateProgress(p, "Uploading Tentacle package"))))
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithMutexTimeout(WorkerScriptMutexTimeouts.TentacleUpgrade)
                .WithTaskId(taskContext.TaskId)
                .WithTargetManifest(targetManifest)
                .Build();
        }

        /// <summary>
        /// Fills only the same {{InstallId}} placeholder as TentacleUpgradeBegin, with the same
        /// full isolation and upgrade mutex timeout, and no manifest.
        /// </summary>
        public StartScriptCommand TentacleUpgradeCheckExitCode(string installId)
        {
            var scriptBody = LoadScript("TentacleUpgradeCheckExitCode.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{InstallId}}", installId)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithMutexTimeout(WorkerScriptMutexTimeouts.TentacleUpgrade)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Same shape as TentacleUpgradeCheckExitCode; only the template differs.
        /// </summary>
        public StartScriptCommand TentacleUpgradeCollectLogs(string installId)
        {
            var scriptBody = LoadScript("TentacleUpgradeCollectLogs.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{InstallId}}", installId)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithMutexTimeout(WorkerScriptMutexTimeouts.TentacleUpgrade)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Same shape as the other upgrade follow-ups; only the template differs.
        /// </summary>
        public StartScriptCommand TentacleUpgradeClean(string installId)
        {
            var scriptBody = LoadScript("TentacleUpgradeClean.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{InstallId}}", installId)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithMutexTimeout(WorkerScriptMutexTimeouts.TentacleUpgrade)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// The template gets only the precondition fragment and Calamari version. The caller's
        /// manifest travels with the command and decides whether the deployment mutex is bypassed.
        /// </summary>
        public StartScriptCommand ImportCertificate(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariImportCertificate.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// The delta stream is uploaded under deltaFileName, the same name placed in {{DeltaFile}}.
        /// {{BasisFile}} is the remote path, and {{FileHash}} comes from the nearest local
        /// package's stored hash. Upload progress is logged, and no isolation is used.
        /// </summary>
        public StartScriptCommand ApplyDelta(StoredPackage nearestLocalPackage, Stream packageDeltaFile, string fullPathOnRemoteMachine, string deltaFileName, string newFileName, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariApplyPackageDelta.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{BasisFile}}", fullPathOnRemoteMachine)
                .WithReplacementInScriptBody("{{FileHash}}", nearestLocalPackage.Hash)
                .WithReplacementInScriptBody("{{DeltaFile}}", deltaFileName)
                .WithReplacementInScriptBody("{{NewFile}}", newFileName)
                .WithFiles(new ScriptFile(deltaFileName, DataStream.FromStream(packageDeltaFile, p => log.UpdateProgress(p, "Uploading package delta file"))))
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Passes the staged package's remote path to Calamari's deploy script. Isolation is full
        /// unless the manifest's variables bypass the deployment mutex.
        /// </summary>
        public StartScriptCommand DeployPackage(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariDeployPackage.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{PackageFile}}", stagedPackage.FullPathOnRemoteMachine)
                .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Id, version and hash are substituted as given into the lookup script, which runs without
        /// isolation or a manifest.
        /// </summary>
        public StartScriptCommand FindPackage(string packageId, string packageVersion, string packageHash, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariFindPackage.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{PackageId}}", packageId)
                .WithReplacementInScriptBody("{{PackageVersion}}", packageVersion)
                .WithReplacementInScriptBody("{{PackageHash}}", packageHash)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Fills only the shared precondition and version placeholders and runs without isolation.
        /// </summary>
        public StartScriptCommand CalamariIsUpToDate(IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariIsUpToDate.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// The retention unit maps to an option word: Days gives days, and every other unit gives
        /// releases. The quantity is written in decimal, so RetentionUnit.Days with 30 yields days
        /// and 30.
        /// </summary>
        public StartScriptCommand Clean(string retentionPolicySet, RetentionUnit unit, int quantity, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariClean.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{RetentionPolicySet}}", retentionPolicySet)
                .WithReplacementInScriptBody("{{DaysOrReleasesOption}}", unit == RetentionUnit.Days ? "days" : "releases")
                .WithReplacementInScriptBody("{{DaysOrReleasesValue}}", quantity.ToString())
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// With useCalamari the Calamari transfer script runs, and isolation follows the manifest.
        /// Otherwise an inline script copies the file using values read from the manifest.
        /// </summary>
        public StartScriptCommand TransferPackage(string filePath, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks, bool useCalamari = false)
        {
            if (useCalamari)
            {
                var scriptBody = LoadScript("CalamariTransferPackage.ps1");

                return new StartScriptCommandBuilder()
                    .WithScriptBody(scriptBody)
                    .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                    .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                    .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                    .WithTargetManifest(targetManifest)
                    .WithTaskId(taskContext.TaskId)
                    .Build();
            }

            // The transfer directory and original file name come from special variables in the
            // manifest. filePath fills {{OriginalFilePath}}, and the command runs without
            // isolation.
            var variables = targetManifest.GetVariables();
            var transferPath = variables.Get(SpecialVariables.Action.Package.TransferPath);
            var originalFileName = variables.Get(SpecialVariables.Action.Package.OriginalFileName);

            var scriptBodyInline = LoadScript("TransferPackage.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBodyInline)
                .WithReplacementInScriptBody("{{TransferDirectory}}", transferPath)
                .WithReplacementInScriptBody("{{OriginalFilePath}}", filePath)
                .WithReplacementInScriptBody("{{FileName}}", originalFileName)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Manifest whose only variable sets ExecuteWithoutProfile to true. RunScript uses it when
        /// given no manifest, and VersionCheck always uses it.
        /// </summary>
        static TargetManifest LaunchPowerShellWithNoProfile()
        {
            var variables = new VariableCollection
            {
                {SpecialVariables.Action.PowerShell.ExecuteWithoutProfile, "true", false}
            };
            return new TargetManifest(variables);
        }
    }
}
