/*
 * Builds the commands that run Bash scripts on SSH targets, from health checks and package
 * handling to Java library calls, docker scripts and user scripts. Most methods load a named
 * template and fill its {{...}} placeholders through GetCommandScript with environment exports,
 * the working directory, precondition checks and the Calamari location and invocation. The filled
 * body goes to StartScriptCommandBuilder, which usually finishes with InvokeWithBash. Files the
 * script needs on the target, such as the health-check script, the Calamari archive or a package
 * delta, are attached with WithFiles under the task's working directory. The docker methods,
 * including DownloadPackage for container feeds, send their generated script through RunScript as
 * a user script.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Halibut;
using Octopus.Core.Model;
using Octopus.Core.Packages;
using Octopus.Core.Packages.AwsElasticContainerRegistry;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Core.Variables;
using Octopus.Extensibility.Actions;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Scripting.Bootstrappers;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.Targets.Ssh
{
    public class BashCommandFactory : CommandFactory, IBashCommandFactory
    {
        /// <summary>
        /// Supplies every remote path. Its WorkingDirectory includes the current task ID, so each
        /// uploaded file and script path below is scoped to that task.
        /// </summary>
        private readonly SshPaths sshPaths;
        private readonly DockerScriptBuilder dockerScriptBuilder;
        private readonly ITaskContext taskContext;
        private readonly IBundledPackageStore bundledPackageStore;
        /// <summary>
        /// This is the Calamari package for the health check, downloads, find, delta, Calamari
        /// transfer and docker scripts, which take no package details from their caller.
        /// </summary>
        private readonly BundledPackageDetails baseCalamariPackageDetails;
        public const string BashShellCommand = "/bin/bash";

        /// <summary>
        /// The package store goes to the base class and is also kept here for Calamari version
        /// lookups.
        /// </summary>
        public BashCommandFactory(IBundledPackageStore bundledPackageStore,
            SshPaths sshPaths,
            DockerScriptBuilder dockerScriptBuilder,
            ITaskContext taskContext,
            BundledPackageDetails baseCalamariPackageDetails) : base(bundledPackageStore)
        {
            this.sshPaths = sshPaths;
            this.dockerScriptBuilder = dockerScriptBuilder;
            this.taskContext = taskContext;
            this.bundledPackageStore = bundledPackageStore;
            this.baseCalamariPackageDetails = baseCalamariPackageDetails;
        }

        /// <summary>
        /// The command body only checks for bash and then runs the uploaded health-check.sh. The
        /// real check content, including the machine policy's custom script and the declared
        /// variables, travels as a file in the working directory.
        /// </summary>
        public StartScriptCommand HealthCheck(string customScript, VariableCollection variables)
        {
            var scriptPath = sshPaths.BuildPath(new[] {sshPaths.WorkingDirectory, "health-check.sh"});

            // Trace: if /bin/bash --version fails, the subshell prints the message and exits 1,
            // which leaves $? at 1, so the outer shell exits 127. If it succeeds, $? is 0 and the
            // next line runs.
            var validateBashAvailable = "/bin/bash --version 2>/dev/null 1>&2 " +
                                        "|| (echo  >&2 \"/bin/bash shell missing.\" && exit 1); " +
                                        "if test \"$?\" -ne 0; " +
                                        "then exit 127; " +
                                        "fi;";

            var script = $"/bin/bash \"{scriptPath}\"";

            var fullScript = validateBashAvailable + "\n" + script;

            // {{RequiresMono}} is filled after GetCommandScript. It is "true" only for the DOTNet
            // package type, the same type whose invocation fragment starts with mono.
            var actualScriptBody = GetCommandScript("health-check.sh", NoPreconditionChecks, baseCalamariPackageDetails, customScript, variables)
                .Replace("{{RequiresMono}}", baseCalamariPackageDetails.PackageType == PackageType.DOTNet ? "true" : "false");

            var scriptFile = new ScriptFile(scriptPath, DataStream.FromString(actualScriptBody.ToUnixString()));

            return new StartScriptCommandBuilder()
                .WithScriptBody(fullScript)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithMutexTimeout(TargetsScriptMutexTimeouts.HealthCheck)
                .WithFiles(scriptFile)
                .InvokeWithBash(sshPaths, taskContext.TaskId);
        }

        /// <summary>
        /// Container feeds are pulled by a docker script run through RunScript. Any other feed is
        /// downloaded by Calamari, with the feed details substituted into
        /// calamari-download-package.sh.
        /// </summary>
        public StartScriptCommand DownloadPackage(string packageId, IVersion version, IFeed feed, IEnumerable<ITargetPreconditionCheck> preconditionChecks, PackageCachePolicy packageCachePolicy = PackageCachePolicy.UseCache)
        {
            var awsElasticContainerRegistryFeed = feed as AwsElasticContainerRegistryFeed;

            // An ECR feed is replaced by a DockerFeed that carries temporary registry credentials,
            // so it always takes the docker branch below and never reaches the Calamari download
            // path.
            if (awsElasticContainerRegistryFeed != null)
            {
                //Authenticate with AWSECR
                var credentials = new AwsElasticContainerRegistryCredentials().RetrieveTempoaryCredentials(awsElasticContainerRegistryFeed.AccessKey, awsElasticContainerRegistryFeed.SecretKey, awsElasticContainerRegistryFeed.Region);

                //Return DockerFeed to download Image with Tentacle
                feed = new DockerFeed(awsElasticContainerRegistryFeed.SpaceId)
                {
                    ApiVersion = "v2",
                    FeedUri = credentials.RegistryUri,
                    Username = credentials.Username,
                    Password = credentials.Password,
                    Name = awsElasticContainerRegistryFeed.Name
                };
            }

            var dockerFeed = feed as DockerFeed;

            if (dockerFeed != null)
            {
                // The generated pull script is passed as the script to run and also set as the
                // manifest's script body and Bash syntax variables.
                var pullScript = dockerScriptBuilder.Pull(LoadScript("docker-pull.sh"), packageId, version.ToString(), dockerFeed);
                return RunScript(pullScript,
                    ScriptSyntax.Bash,
                    new TargetManifest(new VariableCollection
                    {
                        {KnownVariables.Action.Script.ScriptBody, pullScript},
                        {KnownVariables.Action.Script.Syntax, ScriptSyntax.Bash.ToString()}
                    }),
                    preconditionChecks,
                    baseCalamariPackageDetails,
                    ScriptIsolationLevel.FullIsolation);
            }

            // A feed without a URI gets an empty string for {{FeedUri}}.
            var feedUrl = (feed as IFeedWithUri)?.FeedUri ?? "";

            // When the feed exposes no retry settings, these defaults give one attempt and no
            // backoff.
            var attempts = 1;
            var backoffSeconds = 0;
            if (feed is IFeedWithDownloadRetries retry)
            {
                attempts = retry.DownloadAttempts;
                backoffSeconds = retry.DownloadRetryBackoffSeconds;
            }
            
            var commandScript = GetCommandScript("calamari-download-package.sh", preconditionChecks, baseCalamariPackageDetails);

            return new StartScriptCommandBuilder()
                .WithScriptBody(commandScript)
                .WithReplacementInScriptBody("{{PackageId}}", packageId)
                .WithReplacementInScriptBody("{{PackageVersion}}", version.ToString())
                .WithReplacementInScriptBody("{{PackageVersionFormat}}", version.Format.ToString())
                .WithReplacementInScriptBody("{{FeedId}}", feed.Id)
                .WithReplacementInScriptBody("{{FeedUri}}", feedUrl)
                .WithReplacementInScriptBody("{{FeedType}}", feed.FeedType.ToString())
                .WithReplacementInScriptBody("{{DownloadAttempts}}", attempts.ToString())
                .WithReplacementInScriptBody("{{DownloadRetryBackoffSeconds}}", backoffSeconds.ToString())
                .WithReplacementInScriptBody("{{FeedUsername}}", !string.IsNullOrWhiteSpace(feed.Username) ? "-feedUsername \"" + EscapeForBashDoubleQuotes(feed.Username) + "\"" : string.Empty)
                .WithReplacementInScriptBody("{{FeedPassword}}", !string.IsNullOrWhiteSpace(feed.Password) ? "-feedPassword \"" + EscapeForBashDoubleQuotes(feed.Password) + "\"" : string.Empty)
                .WithReplacementInScriptBody("{{ForcePackageDownload}}", packageCachePolicy == PackageCachePolicy.BypassCache ? "-forcePackageDownload" : string.Empty)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .InvokeWithBash(sshPaths, taskContext.TaskId);
        }

        /// <summary>
        /// Combines calamari-run-script.sh with the caller's script through WithBootstrappedScript
        /// and points {{ScriptFile}} at WorkingDirectory/script.&lt;extension for the syntax&gt;.
        /// The isolation level is read from the manifest's variables, with defaultIsolationLevel
        /// passed as the fallback.
        /// </summary>
        public StartScriptCommand RunScript(
            string script,
            ScriptSyntax syntax,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks,
            BundledPackageDetails packageDetails,
            ScriptIsolationLevel defaultIsolationLevel = ScriptIsolationLevel.FullIsolation)
        {
            var scriptFilePath = sshPaths.BuildPath(new[] {sshPaths.WorkingDirectory, "script." + syntax.GetExtension()});

            var fullScriptBody = GetCommandScript("calamari-run-script.sh", preconditionChecks, packageDetails);

            var replacementScript = new StartScriptCommandBuilder()
                .WithBootstrappedScript(fullScriptBody, script, syntax, sshPaths, "script")
                .WithIsolation(targetManifest.GetVariables().GetIsolationLevel(defaultIsolationLevel))
                .WithTargetManifest(targetManifest, sshPaths)
                .WithReplacementInScriptBody("{{ScriptFile}}", scriptFilePath);

            return replacementScript.InvokeWithBash(sshPaths, taskContext.TaskId);
        }

        /// <summary>
        /// Uploads the archive stream to
        /// WorkingDirectory/&lt;FullPackageName&gt;.&lt;version&gt;.tar.gz and runs
        /// extract-calamari-package.sh on it. The store's version is used in both the file name and
        /// {{CalamariPackageVersion}}, so the two always match.
        /// </summary>
        public StartScriptCommand ExtractCalamariPackage(Stream calamariPackageFile, BundledPackageDetails packageDetails)
        {
            var calamariVersion = bundledPackageStore.GetVersion(packageDetails);
            var calamariPackagePath = sshPaths.BuildPath(new[] {sshPaths.WorkingDirectory, packageDetails.FullPackageName + "." + calamariVersion + ".tar.gz"});

            var scriptBody = GetCommandScript("extract-calamari-package.sh", NoPreconditionChecks, packageDetails)
                .Replace("{{CalamariPackageLocation}}", calamariPackagePath)
                .Replace("{{CalamariPackageVersion}}", calamariVersion);

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithIsolation(ScriptIsolationLevel.FullIsolation)
                .WithFiles(new ScriptFile(calamariPackagePath, DataStream.FromStream(calamariPackageFile)))
                .InvokeWithBash(sshPaths, taskContext.TaskId);
        }

        /// <summary>
        /// The template is loaded directly rather than through GetCommandScript, so only the five
        /// placeholders replaced here are filled. The common Tentacle exports and the caller's
        /// environment variables are written as two separate export blocks.
        /// </summary>
        public StartScriptCommand InvokeJavaIntegrationLibrary(string javaClass, IEnumerable<KeyValuePair<string, string>> environmentVariables, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            var environmentVariablesFragment = SetCommonEnvironmentVariablesFragment(sshPaths);

            var javaIntegrationLibraryPath = sshPaths.BuildPath(sshPaths.CalamariInstallPath(BundledPackage.JavaLibrary), "contentFiles/any/any");

            var scriptBody = LoadScript("invoke-java-integration-library.sh")
                .Replace("{{EnvironmentVariables}}", environmentVariablesFragment)
                .Replace("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditions, "\n") ?? "")
                .Replace("{{JavaIntegrationEnvironmentVariables}}", SetEnvironmentVariablesFragment(environmentVariables))
                .Replace("{{JavaIntegrationLibraryPath}}", javaIntegrationLibraryPath)
                .Replace("{{JavaClass}}", javaClass);

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithTargetManifest(targetManifest, sshPaths)
                .WithIsolation(targetManifest.GetVariables().FullIsolationUnlessDeploymentMutexBypassed())
                .InvokeWithBash(sshPaths, taskContext.TaskId);
        }

        /// <summary>
        /// The generated script is added to the caller's manifest as script body and Bash syntax
        /// before RunScript, so the manifest handed on carries it. The caller's manifest object is
        /// changed as a side effect.
        /// </summary>
        public StartScriptCommand DockerRun(
            StagedPackage stagedPackage,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var runScript = dockerScriptBuilder.Run(LoadScript("docker-run.sh"), stagedPackage, targetManifest);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.ScriptBody, runScript);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.Syntax, ScriptSyntax.Bash.ToString());

            return RunScript(
                runScript,
                ScriptSyntax.Bash,
                targetManifest,
                preconditionChecks,
                baseCalamariPackageDetails,
                ScriptIsolationLevel.FullIsolation);
        }

        /// <summary>
        /// Same pattern as DockerRun, for the network script; the caller's manifest gains the
        /// script body and syntax entries.
        /// </summary>
        public StartScriptCommand DockerNetwork(
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var networkScript = dockerScriptBuilder.Network(LoadScript("docker-network.sh"), targetManifest);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.ScriptBody, networkScript);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.Syntax, ScriptSyntax.Bash.ToString());

            return RunScript(
                networkScript,
                ScriptSyntax.Bash,
                targetManifest,
                preconditionChecks,
                baseCalamariPackageDetails,
                ScriptIsolationLevel.FullIsolation);
        }

        /// <summary>
        /// Same pattern as DockerRun, for the stop script.
        /// </summary>
        public StartScriptCommand DockerStop(
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var stopScript = dockerScriptBuilder.Stop(LoadScript("docker-stop.sh"), targetManifest);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.ScriptBody, stopScript);
            targetManifest.VariableCollection.Add(SpecialVariables.Action.Script.Syntax, ScriptSyntax.Bash.ToString());

            return RunScript(
                stopScript,
                ScriptSyntax.Bash,
                targetManifest,
                preconditionChecks,
                baseCalamariPackageDetails,
                ScriptIsolationLevel.FullIsolation);
        }

        /// <summary>
        /// {{PackageFile}} is the staged package's path on the remote machine. Isolation comes from
        /// the manifest's variables through FullIsolationUnlessDeploymentMutexBypassed.
        /// </summary>
        public StartScriptCommand DeployJavaPackage(
            StagedPackage stagedPackage,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks,
            BundledPackageDetails packageDetails)
        {
            var commandScript = GetCommandScript("calamari-deploy-java-package.sh", preconditionChecks, packageDetails);
            return new StartScriptCommandBuilder()
                .WithScriptBody(commandScript)
                .WithIsolation(targetManifest.GetVariables().FullIsolationUnlessDeploymentMutexBypassed())
                .WithReplacementInScriptBody("{{PackageFile}}", stagedPackage.FullPathOnRemoteMachine)
                .WithTargetManifest(targetManifest, sshPaths)
                .InvokeWithBash(sshPaths, taskContext.TaskId);
        }

        /// <summary>
        /// Any unit other than Days maps to "releases". Example: Days with quantity 30 substitutes
        /// days and 30.
        /// </summary>
        public StartScriptCommand Clean(
            string retentionPolicySet,
            RetentionUnit unit,
            int quantity,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks,
            BundledPackageDetails packageDetails)
        {

            var commandScript = GetCommandScript("calamari-clean.sh", preconditionChecks, packageDetails);

            return new StartScriptCommandBuilder()
                .WithScriptBody(commandScript)
                .WithReplacementInScriptBody("{{RetentionPolicySet}}", retentionPolicySet)
                .WithReplacementInScriptBody("{{DaysOrReleasesOption}}", unit == RetentionUnit.Days ? "days" : "releases")
                .WithReplacementInScriptBody("{{DaysOrReleasesValue}}", quantity.ToString())
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .InvokeWithBash(sshPaths, taskContext.TaskId);
        }

        /// <summary>
        /// Uploads the delta stream into the working directory. The basis file at
        /// fullPathOnRemoteMachine and the nearest local package's hash are passed in as well.
        /// newFileName is substituted exactly as given, with no directory joined to it.
        /// </summary>
        public StartScriptCommand ApplyDelta(StoredPackage nearestLocalPackage, Stream packageDeltaFile, string fullPathOnRemoteMachine, string deltaFileName, string newFileName, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            var deltaFilePath = sshPaths.BuildPath(new[] {sshPaths.WorkingDirectory, deltaFileName});

            var script = GetCommandScript("calamari-apply-package-delta.sh", preconditionChecks, baseCalamariPackageDetails)
                .Replace("{{BasisFile}}", fullPathOnRemoteMachine)
                .Replace("{{FileHash}}", nearestLocalPackage.Hash)
                .Replace("{{DeltaFile}}", deltaFilePath)
                .Replace("{{NewFile}}", newFileName);

            return new StartScriptCommandBuilder()
                .WithScriptBody(script)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithFiles(new ScriptFile(deltaFilePath, DataStream.FromStream(packageDeltaFile)))
                .InvokeWithBash(sshPaths, taskContext.TaskId);
        }

        public StartScriptCommand FindPackage(
            string packageId,
            IVersion packageVersion,
            string packageHash,
            PackageSearchOptions packageSearchOptions,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            // {{ExactMatchOnly}} receives bool.ToString(), so the script sees "True" or "False"
            // with a capital first letter.
            var script = GetCommandScript("calamari-find-package.sh", preconditionChecks, baseCalamariPackageDetails)
                .Replace("{{PackageId}}", packageId)
                .Replace("{{PackageVersion}}", packageVersion.ToString())
                .Replace("{{PackageVersionFormat}}", packageVersion.Format.ToString())
                .Replace("{{PackageHash}}", packageHash)
                .Replace("{{ExactMatchOnly}}", (packageSearchOptions == PackageSearchOptions.ExactMatchOnly).ToString());

            return new StartScriptCommandBuilder()
                .WithScriptBody(script)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .InvokeWithBash(sshPaths, taskContext.TaskId);
        }

        /// <summary>
        /// With useCalamari, the Calamari transfer script runs with the manifest attached.
        /// Otherwise transfer-package.sh is filled from the manifest's TransferPath and
        /// OriginalFileName variables, and the command is finished with Build rather than
        /// InvokeWithBash, with no manifest attached.
        /// </summary>
        public StartScriptCommand TransferPackage(
            string filePath,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks,
            bool useCalamari = false)
        {
            if (useCalamari)
            {
                return new StartScriptCommandBuilder()
                    .WithScriptBody(GetCommandScript("calamari-transfer-package.sh", preconditionChecks, baseCalamariPackageDetails))
                    .WithIsolation(ScriptIsolationLevel.NoIsolation)
                    .WithTargetManifest(targetManifest, sshPaths)
                    .WithTaskId(taskContext.TaskId)
                    .InvokeWithBash(sshPaths, taskContext.TaskId);
            }

            var variables = targetManifest.GetVariables();
            var transferPath = variables.Get(SpecialVariables.Action.Package.TransferPath);
            var currentFileName = variables.Get(SpecialVariables.Action.Package.OriginalFileName);

            // This template skips GetCommandScript, so only these three placeholders and the
            // line-ending conversion apply. A null variable value erases its placeholder, because
            // StringBuilder.Replace treats null as empty.
            var scriptBody = new StringBuilder(LoadScript("transfer-package.sh"))
                .Replace("{{TransferDirectory}}", transferPath)
                .Replace("{{OriginalFilePath}}", filePath)
                .Replace("{{FileName}}", currentFileName)
                .Replace(WindowsNewLine, "\n")
                .ToString();

            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Replacement order matters. {{CalamariInvocation}} is replaced before
        /// {{CalamariLocation}} because the invocation fragment itself contains
        /// {{CalamariLocation}}, which the later step fills. Example: for DOTNet2Generic the
        /// template first gets dotnet "{{CalamariLocation}}/&lt;Executable&gt;" and then the
        /// install path. Null variables or customScript erase their placeholders. The last step
        /// turns WindowsNewLine into "\n" in the inserted text as well.
        /// </summary>
        private string GetCommandScript(string fileName,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks,
            BundledPackageDetails packageDetails,
            string customScript = null,
            VariableCollection variables = null)
        {
            var environmentVariablesFragment = SetCommonEnvironmentVariablesFragment(sshPaths);
            // HealthCheck is the only caller that passes variables, so bash declarations are
            // produced only for it.
            var variablesDeclarationString = variables == null ? null : BashBootstrapper.DeclareVariables(variables.ToDictionary());

            var calamariVersion = bundledPackageStore.GetVersion(packageDetails);

            return new StringBuilder(LoadScript(fileName))
                .Replace("{{EnvironmentVariables}}", environmentVariablesFragment)
                .Replace("{{WorkingDirectory}}", sshPaths.WorkingDirectory)
                .Replace("{{PreconditionCheck}}", ConvertPreconditionsToScriptFragment(preconditionChecks, "\n") ?? "")
                .Replace("{{CalamariVersion}}", calamariVersion)
                .Replace("{{CalamariPath}}", packageDetails.GetPackageFolderName('/'))
                .Replace("{{CalamariBaseLocation}}", sshPaths.CalamariBaseInstallPath)
                .Replace("{{CalamariInvocation}}", getDotNetExecutionScriptFragment(packageDetails))
                .Replace("{{CalamariLocation}}", sshPaths.CalamariInstallPath(packageDetails)) 
                .Replace("{{VariableDeclarations}}", variablesDeclarationString)
                .Replace("{{MachinePolicyCustomScript}}", customScript)
                .Replace(WindowsNewLine, "\n")
                .ToString();
        }

        /// <summary>
        /// Exports the Tentacle paths and the instance name. Only backslashes and quotes are
        /// escaped, so the $HOME in these paths stays live and bash expands it on the target, as in
        /// export TentacleHome="$HOME/.octopus/&lt;instance&gt;".
        /// </summary>
        public static string SetCommonEnvironmentVariablesFragment(ISshPaths sshPaths)
        {
            return SetEnvironmentVariablesFragment(new Dictionary<string, string>
            {
                {"TentacleHome", sshPaths.TentacleHome},
                {"TentacleApplications", sshPaths.TentacleApplications},
                {"TentacleJournal", sshPaths.TentacleJournal},
                {"TentacleInstanceName", sshPaths.ApplicationInstanceName}
            });
        }

        /// <summary>
        /// Each pair becomes one export line with the value in double quotes. Backslashes are
        /// doubled before quotes are escaped, so the added backslashes are not doubled again. A
        /// null value yields export KEY="". AppendLine ends each line with Environment.NewLine.
        /// </summary>
        static string SetEnvironmentVariablesFragment(IEnumerable<KeyValuePair<string, string>> environmentVariables)
        {
            var environmentVariablesScriptBuilder = new StringBuilder("");
            foreach (var kvp in environmentVariables)
            {
                environmentVariablesScriptBuilder.AppendLine("export " + kvp.Key + "=\"" + kvp.Value?.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            }

            return environmentVariablesScriptBuilder.ToString();
        }

        /// <summary>
        /// Escapes backslash, double quote, dollar and backtick. Backslash goes first, so the
        /// backslashes added for the other three are not doubled. Callers skip blank values first,
        /// because a null value would throw here.
        /// </summary>
        static string EscapeForBashDoubleQuotes(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
        }

        /// <summary>
        /// Picks the launcher from the package type: mono for DOTNet, dotnet for DOTNet2Generic,
        /// and otherwise the executable run directly. The {{CalamariLocation}} left in the result
        /// is filled afterwards by GetCommandScript.
        /// </summary>
        private string getDotNetExecutionScriptFragment(BundledPackageDetails details)
        {
            switch (details.PackageType)
            {
                case PackageType.DOTNet:
                    return "mono \"{{CalamariLocation}}/" + details.Executable + "\"";
                case PackageType.DOTNet2Generic:
                    return "dotnet \"{{CalamariLocation}}/" + details.Executable + "\"";
                default:
                    return "\"{{CalamariLocation}}/" + details.Executable + "\"";
            }
        }
    }
}
