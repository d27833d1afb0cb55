/*
 * Builds StartScriptCommand objects that run PowerShell templates on a Tentacle, covering Docker
 * steps, health and version checks, package download, transfer, search and cleanup, Calamari
 * extraction, Tentacle upgrades and Java integration calls. Each public method asks LoadScript for
 * a named .ps1 template, registers {{Token}} replacements, sets an isolation level, the current
 * task id and sometimes a mutex timeout, files to upload or a target manifest, and returns the
 * built command without sending it. Most Calamari-based commands share one set of tokens:
 * invocation, precondition check, package path, version and executable. The invocation fragment
 * from getDotNetExecutionScriptFragment itself contains the path and version tokens. RunScript
 * wraps an arbitrary script body in CalamariRunScript.ps1, and the three Docker methods and the
 * Docker branch of DownloadPackage all end there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Halibut;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Packages.AwsElasticContainerRegistry;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Core.Variables;
using Octopus.Extensibility.Actions;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Scripting.Bootstrappers;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    /// <summary>
    /// Holds only injected collaborators and a cached Calamari version, so its methods may be
    /// called in any order and repeatedly. Each call builds a new command from its template.
    /// </summary>
    public class TentacleCommandFactory : CommandFactory, ITentacleCommandFactory
    {
        /// <summary>
        /// Used only inside the progress callbacks passed to DataStream.FromStream, so uploads of
        /// Calamari, support, Tentacle and delta packages report progress under a readable label.
        /// </summary>
        private readonly ILogWithContext log = Log.Octopus();

        private readonly DockerScriptBuilder dockerScriptBuilder;
        private readonly ITaskContext taskContext;
        private readonly IBundledPackageStore bundledPackageStore;
        /// <summary>
        /// Read once in the constructor for BundledPackage.Calamari. Methods hard-wired to that
        /// package use this cached value, while methods that take a BundledPackageDetails ask the
        /// store on every call, so another bundled package gets its own version rather than the
        /// Calamari one.
        /// </summary>
        string CalamariVersion { get; set; }

        /// <summary>
        /// The same store goes to the base CommandFactory and is kept here for the per-call version
        /// lookups in RunScript, ExtractCalamariPackage, ImportCertificate and the other methods
        /// that take package details.
        /// </summary>
        public TentacleCommandFactory(IBundledPackageStore bundledPackageStore, DockerScriptBuilder dockerScriptBuilder, ITaskContext taskContext)
            : base(bundledPackageStore)
        {
            this.dockerScriptBuilder = dockerScriptBuilder;
            this.taskContext = taskContext;
            this.bundledPackageStore = bundledPackageStore;
            // Caching here means a version change in the store after construction is not seen by
            // methods that use CalamariVersion.
            CalamariVersion = bundledPackageStore.GetVersion(BundledPackage.Calamari);
        }

        /// <summary>
        /// Fills InvokeJavaIntegrationLibrary.ps1 directly rather than going through RunScript. A
        /// null precondition fragment becomes an empty string so the {{PreconditionCheck}} token is
        /// not left in the script. The Java library version is looked up from the store on each
        /// call. Isolation is full unless the manifest's variables bypass the deployment mutex,
        /// which means targetManifest must not be null here.
        /// </summary>
        public StartScriptCommand InvokeJavaIntegrationLibrary(
            string javaClass,
            IEnumerable<KeyValuePair<string, string>> environmentVariables,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditions)
            => new StartScriptCommandBuilder()
                .WithScriptBody(LoadScript("InvokeJavaIntegrationLibrary.ps1"))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditions, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody(
                    "{{JavaIntegrationEnvironmentVariables}}",
                    SetEnvironmentVariablesScriptFragment(environmentVariables))
                .WithReplacementInScriptBody(
                    "{{JavaIntegrationLibraryPackageSubFolder}}",
                    BundledPackage.JavaLibrary.PackageSubFolder)
                .WithReplacementInScriptBody(
                    "{{JavaIntegrationLibraryPackageVersion}}",
                    bundledPackageStore.GetVersion(BundledPackage.JavaLibrary))
                .WithReplacementInScriptBody("{{JavaClass}}", javaClass)
                .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                .WithTaskId(taskContext.TaskId)
                .Build();

        /// <summary>
        /// Turns each pair into one PowerShell line that sets an environment variable inside a
        /// double-quoted string. For example, key X with value a"$b becomes $env:X="a`"`$b". An
        /// empty sequence yields an empty string, and a null value produces $env:X="" because the
        /// null-conditional chain interpolates as nothing. Keys are written as given, without
        /// escaping.
        /// </summary>
        private static string SetEnvironmentVariablesScriptFragment(IEnumerable<KeyValuePair<string, string>> environmentVariables)
        {
            var fragment = new System.Text.StringBuilder("");
            foreach (var environmentVariable in environmentVariables)
            {
                // The backtick must be doubled first: if it ran after the quote and dollar
                // replacements, it would double the escape characters those steps just added, so
                // "$ would turn into ``"``$ and the quote would no longer be escaped.
                fragment.AppendLine($"$env:{environmentVariable.Key}=\"{environmentVariable.Value?.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$")}\"");
            }
            return fragment.ToString();
        }

        /// <summary>
        /// The Docker builder fills DockerRun.ps1 from the staged package and manifest. The result
        /// is then wrapped by RunScript with FullIsolation as the default, which the manifest's
        /// variables can still override.
        /// </summary>
        public StartScriptCommand DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = dockerScriptBuilder.Run(LoadScript("DockerRun.ps1"), stagedPackage, targetManifest);
            // The body and its syntax are also written into the caller's manifest, so the manifest
            // handed to RunScript, and any later reader of it, carries the same script that the
            // command runs.
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.ScriptBody, scriptBody);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString());
            return RunScript(scriptBody, ScriptSyntax.PowerShell, targetManifest, preconditionChecks, BundledPackage.Calamari, ScriptIsolationLevel.FullIsolation);
        }

        /// <summary>
        /// Same pattern as DockerRun but without a staged package. It changes the caller's manifest
        /// the same way before wrapping the script in RunScript.
        /// </summary>
        public StartScriptCommand DockerNetwork(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = dockerScriptBuilder.Network(LoadScript("DockerNetwork.ps1"), targetManifest);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.ScriptBody, scriptBody);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString());
            return RunScript(scriptBody, ScriptSyntax.PowerShell, targetManifest, preconditionChecks, BundledPackage.Calamari, ScriptIsolationLevel.FullIsolation);
        }
        
        /// <summary>
        /// Same pattern as DockerNetwork, using the DockerStop.ps1 template.
        /// </summary>
        public StartScriptCommand DockerStop(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = dockerScriptBuilder.Stop(LoadScript("DockerStop.ps1"), targetManifest);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.ScriptBody, scriptBody);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString());
            return RunScript(scriptBody, ScriptSyntax.PowerShell, targetManifest, preconditionChecks, BundledPackage.Calamari, ScriptIsolationLevel.FullIsolation);
        }

        /// <summary>
        /// Fills HealthCheck.ps1 itself instead of using the RunScript wrapper. The machine
        /// policy's custom script is inserted verbatim in {{MachinePolicyCustomScript}}. The
        /// command runs with no isolation but with the health-check mutex timeout. The invocation
        /// replacement is registered before the path and version ones, because the invocation
        /// fragment contains those two tokens.
        /// </summary>
        public StartScriptCommand HealthCheck(string customScript, VariableCollection variables)
        {
            // Every variable in the collection is turned into PowerShell declarations and placed
            // in {{VariableDeclarations}}, so the custom script can read them.
            var variableDeclarations = PowerShellBootstrapper.DeclareVariables(variables.ToDictionary());
            var bootstrapper = "HealthCheck.ps1";
            var scriptBody = LoadScript(bootstrapper);

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(BundledPackage.Calamari))
                .WithReplacementInScriptBody("{{CalamariPath}}", BundledPackage.Calamari.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", BundledPackage.Calamari.Executable)
                .WithReplacementInScriptBody("{{VariableDeclarations}}", variableDeclarations)
                .WithReplacementInScriptBody("{{MachinePolicyCustomScript}}", customScript)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithMutexTimeout(TargetsScriptMutexTimeouts.HealthCheck)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Uses the cached Calamari version and runs with no isolation. The precondition fragment
        /// falls back to an empty string so the token disappears when there is nothing to check.
        /// </summary>
        public StartScriptCommand VersionCheck(IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // this method is written to support the RunScript() mechanism
            var calamariRunScript =
                LoadScript("CalamariRunScript.ps1"); // we are going to write a script that wraps ScriptBody (ie runs the script)
            var scriptBody = LoadScript("VersionCheck.ps1"); // and our wrapper contains the logic to run this too

            // The manifest built at the end of this chain holds the version-check body and its
            // syntax as ScriptBody and Syntax variables, the same pair the Docker methods add
            // before calling RunScript.
            return new StartScriptCommandBuilder()
                .WithBootstrappedScript(calamariRunScript, scriptBody, ScriptSyntax.PowerShell)
                .WithReplacementInScriptBody(
                    "{{CalamariInvocation}}",
                    getDotNetExecutionScriptFragment(BundledPackage.Calamari))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariPath}}", BundledPackage.Calamari.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", BundledPackage.Calamari.Executable)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTargetManifest(LaunchPowerShellWithNoProfile())
                .WithTaskId(taskContext.TaskId)
                .WithTargetManifest(
                    new TargetManifest(new VariableCollection
                    {
                        {KnownVariables.Action.Script.ScriptBody, scriptBody},
                        {KnownVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString()}
                    }))
                .Build();
        }

        /// <summary>
        /// Chooses one of three shapes by feed type. An AWS registry feed is first rewritten as a
        /// Docker feed. A Docker feed becomes a pull script run through RunScript. Any other feed
        /// fills CalamariDownloadPackage.ps1 with feed and retry details. The default cache policy
        /// reuses the cache, and only BypassCache adds the force flag.
        /// </summary>
        public StartScriptCommand DownloadPackage(string packageId,
                                                  IVersion packageVersion,
                                                  IFeed feed,
                                                  IEnumerable<ITargetPreconditionCheck> preconditionChecks, 
                                                  PackageCachePolicy packageCachePolicy = PackageCachePolicy.UseCache)
        {
            // Temporary credentials are fetched from the feed's access key, secret key and region.
            // A v2 Docker feed is built from the returned registry URI, user name and password,
            // keeping the original space id and name. Reassigning feed lets the next check send it
            // down the Docker path.
            if (feed is AwsElasticContainerRegistryFeed awsFeed)
            {
                var tempCreds = new AwsElasticContainerRegistryCredentials().RetrieveTempoaryCredentials(awsFeed.AccessKey, awsFeed.SecretKey, awsFeed.Region, false);
                feed = new DockerFeed(awsFeed.SpaceId)
                {
                    ApiVersion = "v2",
                    FeedUri = tempCreds.RegistryUri,
                    Username = tempCreds.Username,
                    Password = tempCreds.Password,
                    Name = awsFeed.Name
                };
            }

            // The pull script gets its own small manifest that holds only ScriptBody and Syntax,
            // so no caller variables reach RunScript and the isolation falls back to FullIsolation
            // unless those variables say otherwise.
            if (feed is DockerFeed dockerFeed)
            {
                var packagePullScript = dockerScriptBuilder.Pull(LoadScript("DockerPull.ps1"), packageId, packageVersion.ToString(), dockerFeed);
                return RunScript(packagePullScript, ScriptSyntax.PowerShell, new TargetManifest(new VariableCollection
                    {
                        { KnownVariables.Action.Script.ScriptBody, packagePullScript },
                        { KnownVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString() }
                    }),
                    preconditionChecks, BundledPackage.Calamari, ScriptIsolationLevel.FullIsolation);
            }

            // Feeds without a URI leave {{FeedUri}} empty rather than null.
            var feedUri = (feed as IFeedWithUri)?.FeedUri ?? "";
            // Defaults of one attempt and zero seconds of backoff apply to feeds that do not
            // expose retry settings. A retry-capable feed overwrites both values.
            var attempts = 1;
            var backoffSeconds = 0;

            if (feed is IFeedWithDownloadRetries retryFeed)
            {
                attempts = retryFeed.DownloadAttempts;
                backoffSeconds = retryFeed.DownloadRetryBackoffSeconds;
            }

            // User name and password are only emitted when not blank, as PowerShell single-quoted
            // arguments with each quote doubled. For example, it's becomes -feedUsername 'it''s'.
            // Blank credentials leave the tokens empty, so the script gets no such argument. The
            // version format is passed as a separate token next to the version text.
            var scriptBody = LoadScript("CalamariDownloadPackage.ps1");
            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(BundledPackage.Calamari))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariPath}}", BundledPackage.Calamari.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", BundledPackage.Calamari.Executable)
                .WithReplacementInScriptBody("{{PackageId}}", packageId)
                .WithReplacementInScriptBody("{{PackageVersion}}", packageVersion.ToString())
                .WithReplacementInScriptBody("{{PackageVersionFormat}}", packageVersion.Format.ToString())
                .WithReplacementInScriptBody("{{FeedId}}", feed.Id)
                .WithReplacementInScriptBody("{{FeedUri}}", feedUri)
                .WithReplacementInScriptBody("{{FeedType}}", feed.FeedType.ToString())
                .WithReplacementInScriptBody("{{DownloadAttempts}}", attempts.ToString())
                .WithReplacementInScriptBody("{{DownloadRetryBackoffSeconds}}", backoffSeconds.ToString())
                .WithReplacementInScriptBody("{{FeedUsername}}", !string.IsNullOrWhiteSpace(feed.Username) ? $"-feedUsername '{feed.Username.Replace("'", "''")}'" : string.Empty)
                .WithReplacementInScriptBody("{{FeedPassword}}", !string.IsNullOrWhiteSpace(feed.Password) ? $"-feedPassword '{feed.Password.Replace("'", "''")}'" : string.Empty)
                .WithReplacementInScriptBody("{{ForcePackageDownload}}", packageCachePolicy == PackageCachePolicy.BypassCache ? "-forcePackageDownload" : string.Empty)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Common route for running an arbitrary script body through the CalamariRunScript.ps1
        /// wrapper. The body and syntax go to WithBootstrappedScript, and the wrapper's tokens are
        /// filled for the given bundled package. Isolation comes from the manifest's variables,
        /// with defaultIsolationLevel used when they do not choose one.
        /// </summary>
        public StartScriptCommand RunScript(
            string scriptBody,
            ScriptSyntax syntax,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks,
            BundledPackageDetails packageDetails,
            ScriptIsolationLevel defaultIsolationLevel = ScriptIsolationLevel.FullIsolation)
        {
            // A null manifest is replaced by one that only sets the no-profile flag, so the later
            // GetVariables call and WithTargetManifest always get a manifest.
            if (targetManifest == null)
            {
                targetManifest = LaunchPowerShellWithNoProfile();
            }

            var calamariRunScript = LoadScript("CalamariRunScript.ps1");

            // The version is looked up for the given package rather than taken from
            // CalamariVersion, so path, version and executable all describe the same bundled
            // package.
            var calamariVersion = bundledPackageStore.GetVersion(packageDetails);

            return new StartScriptCommandBuilder()
                .WithBootstrappedScript(calamariRunScript, scriptBody, syntax)
                .WithReplacementInScriptBody(
                    "{{CalamariInvocation}}",
                    getDotNetExecutionScriptFragment(packageDetails))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariPath}}", packageDetails.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", calamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", packageDetails.Executable)
                .WithIsolation(ScriptIsolationLevels.GetIsolationLevel(targetManifest.GetVariables(), defaultIsolationLevel))
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Uploads one package stream as a file named {FullPackageName}.{version}.nupkg and fills
        /// ExtractCalamariPackage.ps1 to unpack it. For example, a package P at version 1.2.3 is
        /// sent as P.1.2.3.nupkg. The progress label uses the package name.
        /// </summary>
        public StartScriptCommand ExtractCalamariPackage(
            Stream calamariPackageFile,
            BundledPackageDetails packageDetails)
        {
            var bootstrapper = "ExtractCalamariPackage.ps1";
            var scriptBody = LoadScript(bootstrapper);
            var calamariVersion = bundledPackageStore.GetVersion(packageDetails);
            
            // The support-package tokens are set to empty strings because this template is shared
            // with the two-package overload, so they are not left as literal {{...}} text. The
            // custom package directory flag is "true" only when the package is Calamari and the
            // inherited UsesCustomPackageDirectory setting is on.
            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{CalamariPackageVersion}}", calamariVersion)
                .WithReplacementInScriptBody("{{CalamariPath}}", packageDetails.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariPackage}}", packageDetails.FullPackageName)
                .WithReplacementInScriptBody("{{UsesCustomPackageDirectory}}", packageDetails.IsCalamari && UsesCustomPackageDirectory ? "true" : "false")
                .WithReplacementInScriptBody("{{CalamariPackageVersionsToKeep}}", CalamariVersionsToKeep)
                .WithReplacementInScriptBody("{{SupportPackageVersion}}", "")
                .WithReplacementInScriptBody("{{SupportPackage}}", "")
                .WithFiles(
                    new ScriptFile(
                        $"{packageDetails.FullPackageName}.{calamariVersion}.nupkg",
                        DataStream.FromStream(
                            calamariPackageFile,
                            p => log.UpdateProgress(p, $"Uploading {packageDetails.FullPackageName} package"))))
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Same as the single-package overload, but also uploads a support package with its own
        /// version and name. Both files are added to the command, each with its own progress label.
        /// </summary>
        public StartScriptCommand ExtractCalamariPackage(
            Stream calamariPackageFile,
            BundledPackageDetails packageDetails,
            Stream supportPackageFile,
            BundledPackageDetails supportPackage)
        {
            var bootstrapper = "ExtractCalamariPackage.ps1";
            var scriptBody = LoadScript(bootstrapper);

            var calamariVersion = bundledPackageStore.GetVersion(packageDetails);
            // Each package's version is looked up separately, so the two uploaded file names and
            // the version tokens can differ.
            var supportPackageVersion = bundledPackageStore.GetVersion(supportPackage);

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{CalamariPackageVersion}}", calamariVersion)
                .WithReplacementInScriptBody("{{CalamariPath}}", packageDetails.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariPackage}}", packageDetails.FullPackageName)
                .WithReplacementInScriptBody("{{SupportPackageVersion}}", supportPackageVersion)
                .WithReplacementInScriptBody("{{SupportPackage}}", supportPackage.FullPackageName)
                .WithReplacementInScriptBody("{{UsesCustomPackageDirectory}}", packageDetails.IsCalamari && UsesCustomPackageDirectory ? "true" : "false")
                .WithReplacementInScriptBody("{{CalamariPackageVersionsToKeep}}", CalamariVersionsToKeep)
                .WithFiles(
                    new ScriptFile(
                        $"{packageDetails.FullPackageName}.{calamariVersion}.nupkg",
                        DataStream.FromStream(
                            calamariPackageFile,
                            p => log.UpdateProgress(p, $"Uploading {packageDetails.FullPackageName} package"))))
                .WithFiles(
                    new ScriptFile(
                        $"{supportPackage.FullPackageName}.{supportPackageVersion}.nupkg",
                        DataStream.FromStream(
                            supportPackageFile,
                            p => log.UpdateProgress(p, $"Uploading {supportPackage.FullPackageName} package"))))
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Starts a Tentacle upgrade by uploading the package stream as Tentacle.nupkg and running
        /// TentacleUpgradeBegin.ps1 inside the Calamari run wrapper. It uses full isolation and the
        /// Tentacle upgrade mutex timeout. The caller's manifest gets ScriptBody and Syntax added
        /// and is attached to the command.
        /// </summary>
        public StartScriptCommand TentacleUpgradeBegin(string installId, Stream tentaclePackageFile, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // {{InstallId}} is replaced in the inner body before it is wrapped, because the
            // builder's token replacements are registered against the wrapper here and this token
            // belongs to the inner script.
            var scriptBody = LoadScript("TentacleUpgradeBegin.ps1").Replace("{{InstallId}}", installId);
            var calamariRunScript = LoadScript("CalamariRunScript.ps1");

            // The body stored in the manifest already has the install id filled in, so it matches
            // the script that is bootstrapped.
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.ScriptBody, scriptBody);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.Syntax, ScriptSyntax.PowerShell.ToString());

            return new StartScriptCommandBuilder()
                .WithBootstrappedScript(calamariRunScript, scriptBody, ScriptSyntax.PowerShell)
                .WithReplacementInScriptBody(
                    "{{CalamariInvocation}}",
                    getDotNetExecutionScriptFragment(BundledPackage.Calamari))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariPath}}", BundledPackage.Calamari.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", BundledPackage.Calamari.Executable)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithMutexTimeout(TargetsScriptMutexTimeouts.TentacleUpgrade)
                .WithTargetManifest(targetManifest)
                .WithFiles(
                    new ScriptFile(
                        "Tentacle.nupkg",
                        DataStream.FromStream(
                            tentaclePackageFile,
                            p => log.UpdateProgress(p, $"Uploading Tentacle package"))))
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// A plain script with only {{InstallId}} filled in. It shares full isolation and the
        /// upgrade mutex timeout with the other upgrade commands.
        /// </summary>
        public StartScriptCommand TentacleUpgradeCheckExitCode(string installId)
        {
            var scriptBody = LoadScript("TentacleUpgradeCheckExitCode.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{InstallId}}", installId)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithMutexTimeout(TargetsScriptMutexTimeouts.TentacleUpgrade)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Same shape as the exit-code check, using TentacleUpgradeCollectLogs.ps1 for the given
        /// install id.
        /// </summary>
        public StartScriptCommand TentacleUpgradeCollectLogs(string installId)
        {
            var scriptBody = LoadScript("TentacleUpgradeCollectLogs.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{InstallId}}", installId)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithMutexTimeout(TargetsScriptMutexTimeouts.TentacleUpgrade)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Same shape again, using TentacleUpgradeClean.ps1 for the given install id.
        /// </summary>
        public StartScriptCommand TentacleUpgradeClean(string installId)
        {
            var scriptBody = LoadScript("TentacleUpgradeClean.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{InstallId}}", installId)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithMutexTimeout(TargetsScriptMutexTimeouts.TentacleUpgrade)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Fills CalamariImportCertificate.ps1 for the given bundled package, with the version
        /// looked up per call. Isolation is full unless the manifest's variables bypass the
        /// deployment mutex, and the manifest is attached to the command.
        /// </summary>
        public StartScriptCommand ImportCertificate(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks, BundledPackageDetails packageDetails)
        {
            var scriptBody = LoadScript("CalamariImportCertificate.ps1");
            var calamariVersion = bundledPackageStore.GetVersion(packageDetails);

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(packageDetails))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariPath}}", packageDetails.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", calamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", packageDetails.Executable)
                .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Use Calamari to apply the delta, to reconstruct the full packge we are deploying
        /// </summary>
        public StartScriptCommand ApplyDelta(
            StoredPackage nearestLocalPackage, 
            Stream packageDeltaFile, 
            string fullPathOnRemoteMachine, 
            string deltaFileName, 
            string newFileName, 
            IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // {{BasisFile}} is the existing package path on the remote machine, and {{FileHash}}
            // is the hash of the nearest local package. The delta stream is uploaded under
            // deltaFileName, the same name given to {{DeltaFile}}, so the script can find the
            // uploaded file. {{NewFile}} names the rebuilt package. It runs with no isolation and
            // always uses the cached Calamari version.
            var scriptBody = LoadScript("CalamariApplyPackageDelta.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(BundledPackage.Calamari))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariPath}}", BundledPackage.Calamari.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", BundledPackage.Calamari.Executable)
                .WithReplacementInScriptBody("{{BasisFile}}", fullPathOnRemoteMachine)
                .WithReplacementInScriptBody("{{FileHash}}", nearestLocalPackage.Hash)
                .WithReplacementInScriptBody("{{DeltaFile}}", deltaFileName)
                .WithReplacementInScriptBody("{{NewFile}}", newFileName)
                .WithFiles(
                    new ScriptFile(
                        deltaFileName,
                        DataStream.FromStream(
                            packageDeltaFile,
                            p => log.UpdateProgress(p, "Uploading package delta file"))))
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Points {{PackageFile}} at the staged package's path on the remote machine and uses the
        /// given bundled package's version. Isolation depends on the deployment mutex bypass in the
        /// manifest's variables.
        /// </summary>
        public StartScriptCommand DeployJavaPackage(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks, BundledPackageDetails packageDetails)
        {
            var scriptBody = LoadScript("CalamariDeployJavaPackage.ps1");
            var calamariVersion = bundledPackageStore.GetVersion(packageDetails);

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(packageDetails))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariPath}}", packageDetails.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", calamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", packageDetails.Executable)
                .WithReplacementInScriptBody("{{PackageFile}}", stagedPackage.FullPathOnRemoteMachine)
                .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                .WithTargetManifest(targetManifest)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Searches for a package by id, version, version format and hash, with no isolation and
        /// the cached Calamari version. {{ExactMatchOnly}} receives the bool's text: "True" only
        /// for ExactMatchOnly, and "False" for any other search option.
        /// </summary>
        public StartScriptCommand FindPackage(string packageId, IVersion packageVersion, string packageHash, PackageSearchOptions packageSearchOptions, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var scriptBody = LoadScript("CalamariFindPackage.ps1");

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(BundledPackage.Calamari))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariPath}}", BundledPackage.Calamari.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", BundledPackage.Calamari.Executable)
                .WithReplacementInScriptBody("{{PackageId}}", packageId)
                .WithReplacementInScriptBody("{{PackageVersion}}", packageVersion.ToString())
                .WithReplacementInScriptBody("{{PackageVersionFormat}}", packageVersion.Format.ToString())
                .WithReplacementInScriptBody("{{PackageHash}}", packageHash)
                .WithReplacementInScriptBody("{{ExactMatchOnly}}", (packageSearchOptions == PackageSearchOptions.ExactMatchOnly).ToString())
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Only the shared Calamari tokens are filled, for the given bundled package and its
        /// version from the store. It runs with no isolation and no manifest.
        /// </summary>
        public StartScriptCommand CalamariIsUpToDate(IEnumerable<ITargetPreconditionCheck> preconditionChecks, BundledPackageDetails packageDetails)
        {
            var scriptBody = LoadScript("CalamariIsUpToDate.ps1");

            var calamariVersion = bundledPackageStore.GetVersion(packageDetails);

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(packageDetails))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariPath}}", packageDetails.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", calamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", packageDetails.Executable)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Retention is passed as an option name and a count. For example, Days with quantity 30
        /// gives days and "30". Every unit other than Days maps to releases. It runs with no
        /// isolation, using the given package's version from the store.
        /// </summary>
        public StartScriptCommand Clean(string retentionPolicySet, RetentionUnit unit, int quantity, IEnumerable<ITargetPreconditionCheck> preconditionChecks, BundledPackageDetails packageDetails)
        {
            var scriptBody = LoadScript("CalamariClean.ps1");

            var calamariVersion = bundledPackageStore.GetVersion(packageDetails);

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(packageDetails))
                .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                .WithReplacementInScriptBody("{{CalamariPath}}", packageDetails.GetPackageFolderName())
                .WithReplacementInScriptBody("{{CalamariVersion}}", calamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", packageDetails.Executable)
                .WithReplacementInScriptBody("{{RetentionPolicySet}}", retentionPolicySet)
                .WithReplacementInScriptBody("{{DaysOrReleasesOption}}", unit == RetentionUnit.Days ? "days" : "releases")
                .WithReplacementInScriptBody("{{DaysOrReleasesValue}}", quantity.ToString())
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// With useCalamari the Calamari transfer template runs with the manifest attached, under
        /// mutex-dependent isolation. Otherwise the plain TransferPackage.ps1 template is filled
        /// from the manifest's variables, with no isolation.
        /// </summary>
        public StartScriptCommand TransferPackage(string filePath, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks, bool useCalamari = false)
        {
            if (useCalamari)
            {
                var scriptBody = LoadScript("CalamariTransferPackage.ps1");

                return new StartScriptCommandBuilder()
                    .WithScriptBody(scriptBody)
                    .WithReplacementInScriptBody("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(BundledPackage.Calamari))
                    .WithReplacementInScriptBody("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, WindowsNewLine) ?? "")
                    .WithReplacementInScriptBody("{{CalamariPath}}", BundledPackage.Calamari.GetPackageFolderName())
                    .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                    .WithReplacementInScriptBody("{{CalamariExecutable}}", BundledPackage.Calamari.Executable)
                    .WithIsolation(ScriptIsolationLevels.FullIsolationUnlessDeploymentMutexBypassed(targetManifest.GetVariables()))
                    .WithTargetManifest(targetManifest)
                    .WithTaskId(taskContext.TaskId)
                    .Build();
            }

            // The transfer directory and original file name are read from the manifest's
            // variables. filePath fills {{OriginalFilePath}}, while {{FileName}} comes from the
            // manifest rather than from filePath.
            var dictionary = targetManifest.GetVariables();

            var transferDirectory = dictionary.Get(SpecialVariables.Action.Package.TransferPath);
            var originalFileName = dictionary.Get(SpecialVariables.Action.Package.OriginalFileName);

            var bootstrapper = "TransferPackage.ps1";
            var scriptBody1 = LoadScript(bootstrapper);

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody1)
                .WithReplacementInScriptBody("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(BundledPackage.Calamari))
                .WithReplacementInScriptBody("{{TransferDirectory}}", transferDirectory)
                .WithReplacementInScriptBody("{{OriginalFilePath}}", filePath)
                .WithReplacementInScriptBody("{{FileName}}", originalFileName)
                .WithReplacementInScriptBody("{{CalamariVersion}}", CalamariVersion)
                .WithReplacementInScriptBody("{{CalamariExecutable}}", BundledPackage.Calamari.Executable)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Builds the command line that starts the packaged executable under
        /// ${env:TentacleHome}\Calamari. The path and version tokens stay in the result, so each
        /// caller also registers replacements for them. For example, a DOTNet2Generic package with
        /// executable E gives: dotnet
        /// "${env:TentacleHome}\Calamari\{{CalamariPath}}{{CalamariVersion}}\E".
        /// </summary>
        private string getDotNetExecutionScriptFragment(BundledPackageDetails details)
        {
            // Only DOTNet2Generic packages are started through the dotnet host. Every other
            // package type runs the executable directly, quoted so paths with spaces still work.
            if (details.PackageType == PackageType.DOTNet2Generic)
                return "dotnet \"${env:TentacleHome}\\Calamari\\{{CalamariPath}}{{CalamariVersion}}\\" + details.Executable + "\"";
            return "\"${env:TentacleHome}\\Calamari\\{{CalamariPath}}{{CalamariVersion}}\\" + details.Executable + "\"";
        }

        /// <summary>
        /// A new manifest is built on each call, so callers that change it do not affect each
        /// other. It carries only the flag asking PowerShell to start without a profile.
        /// </summary>
        private static TargetManifest LaunchPowerShellWithNoProfile()
        {
            return new TargetManifest(new VariableCollection { { SpecialVariables.Action.PowerShell.ExecuteWithoutProfile, "true" } });
        }
    }
}
