/*
 * Builds an offline deployment bundle in a drop folder: staged packages, script files, an
 * extracted Calamari copy, variable files, and a PowerShell launch script with a .cmd wrapper that
 * chains Calamari commands. Every path hangs off a per-deployment directory,
 * drop\[tenant]\[environment]\project\release. Each Append* call checks the encryption password,
 * makes sure Calamari has been extracted, writes the variables files, makes sure the launch script
 * exists, and then appends one guarded command block to it. Deploy and transfer steps also add an
 * entry to a project-level journal, which Clean later reads to apply retention. Shared files are
 * written under cluster-wide mutexes keyed by path, so concurrent tasks that target the same drop
 * folder do not interleave their writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.WorkerTools;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Reliability;
using Octopus.Shared.Scripts;
using Octopus.Shared.Security;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables.Special;
using Octopus.Time;
using Octopus.Worker.Common;
using Octopus.Worker.OfflineDrop.Journal;
using Octopus.Worker.Scripting;
using Octostache;

namespace Octopus.Worker.OfflineDrop
{
    /// <summary>
    /// Holds one offline-drop endpoint's folder settings and password; every file it writes lies
    /// under dropDirectory.
    /// </summary>
    public class OfflineDropBatch
    {
        readonly ILogWithContext log = Log.Octopus();
        /// <summary>
        /// Used in two places that must agree: CreateSensitiveVariablesFile names the encrypted
        /// file with it, and the launch script prompts for a password only when a file with this
        /// extension exists under Variables.
        /// </summary>
        const string sensitiveVariablesFileExtension = ".variables.secret";

        readonly string dropDirectory;
        readonly string applicationsDirectory;
        readonly string octopusWorkingDirectory;
        /// <summary>
        /// May be null or empty; AssertEncryptionPasswordSuppliedIfRequired then refuses any
        /// command whose manifest has sensitive variables.
        /// </summary>
        readonly string encryptionPassword;
        readonly IOctopusFileSystem fileSystem;
        readonly IBundledPackageStore bundledPackageStore;
        readonly ITaskContext taskContext;
        /// <summary>
        /// Serializes work on shared files across processes; each lock name comes from MutexName
        /// for the file or folder being touched.
        /// </summary>
        readonly IClusterWideMutex clusterWideMutex;
        readonly IClock clock;

        public OfflineDropBatch(OfflineDropEndpoint endpoint, IOctopusFileSystem fileSystem, IBundledPackageStore bundledPackageStore, ITaskContext taskContext, IClusterWideMutex clusterWideMutex, IClock clock)
        {
            this.dropDirectory = endpoint.DropFolderPath;
            this.applicationsDirectory = endpoint.ApplicationsDirectory;
            this.octopusWorkingDirectory = endpoint.OctopusWorkingDirectory;
            this.encryptionPassword = endpoint.SensitiveVariablesEncryptionPassword;
            this.fileSystem = fileSystem;
            this.bundledPackageStore = bundledPackageStore;
            this.taskContext = taskContext;
            this.clusterWideMutex = clusterWideMutex;
            this.clock = clock;
        }

        /// <summary>
        /// Downloads the package on this machine first, then copies it into the deployment
        /// directory's Packages folder unless a file with the same name is already there. The check
        /// is by file name only, so an existing file is reused as it is, and the returned
        /// StagedPackage carries the downloaded hash and size in both cases.
        /// </summary>
        public StagedPackage StagePackage(PackageIdentifier packageIdentifier, IDeploymentPackageDownloader deploymentPackageDownloader, PackageAcquisitionContext packageAcquisitionContext)
        {
            var packagesDirectory = Path.Combine(DeploymentDirectory(dropDirectory, packageAcquisitionContext), "Packages");
            fileSystem.EnsureDirectoryExists(packagesDirectory);
            var storedPackage = deploymentPackageDownloader.DownloadPackage(packageIdentifier);
            var stagedPackagePath = Path.Combine(packagesDirectory, Path.GetFileName(storedPackage.FullPath));

            // The lock is per target file, so two deployments that stage the same package to the
            // same place copy it once instead of writing over each other.
            using (clusterWideMutex.Acquire(MutexName(stagedPackagePath), $"Another deployment is currently uploading the same package to the same location: '{stagedPackagePath}'", taskContext.CancellationToken))
            {
                // Checked inside the lock so that a copy finished by the previous lock holder is
                // seen and not written again.
                if (File.Exists(stagedPackagePath))
                {
                    log.InfoFormat("Package exists at '{0}'", stagedPackagePath);
                    return new StagedPackage(storedPackage.Metadata, stagedPackagePath, storedPackage.Hash, storedPackage.Size);
                }

                log.InfoFormat("Uploading package to '{0}'", packagesDirectory);
                log.VerboseFormat("SHA1 hash of package is {0}", storedPackage.Hash);

                // FileMode.Create truncates any file that appears between the check and the open;
                // FileShare.Read lets other readers open it during the copy.
                using (var reader = storedPackage.Open())
                using (var writer = fileSystem.OpenFile(stagedPackagePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    reader.CopyTo(writer);
                    writer.Flush();
                }
            }

            return new StagedPackage(storedPackage.Metadata, stagedPackagePath, storedPackage.Hash, storedPackage.Size);
        }

        /// <summary>
        /// Proves that the drop folder can be created and written by writing and deleting an empty
        /// test.txt; any I/O exception propagates to the caller as a failed health check.
        /// </summary>
        public void CheckHealth()
        {
            log.VerboseFormat("Asserting can write to '{0}'", dropDirectory);

            // The lock keeps two concurrent checks from racing on the same test.txt.
            using (clusterWideMutex.Acquire(MutexName(dropDirectory), $"Another process is currently checking connectivity to '{dropDirectory}'", taskContext.CancellationToken))
            {
                var testFile = Path.Combine(dropDirectory, "test.txt");
                fileSystem.EnsureDirectoryExists(dropDirectory);
                fileSystem.OverwriteFile(testFile, "");
                fileSystem.DeleteFile(testFile);
            }
        }

        public void AppendDeployPackageCommand(StagedPackage package, TargetManifest targetManifest)
        {
            ExecuteCalamariCommand("deploy-package", targetManifest,
                new KeyValuePair<string, string>("-package", "\"" + Path.Combine("Packages", Path.GetFileName(package.FullPathOnRemoteMachine)) + "\""));
            
            // The journal entry is written when the command is appended to the script, not when
            // the script is later run on the target.
            WriteDeploymentJournal(targetManifest);
        }
        
        public void AppendTransferPackageCommand(TargetManifest targetManifest)
        {
            ExecuteCalamariCommand("transfer-package", targetManifest);

            WriteDeploymentJournal(targetManifest);
        }

        /// <summary>
        /// Unlike deploy and transfer, importing a certificate adds no journal entry, so retention
        /// never sees it.
        /// </summary>
        public void AppendImportCertificateCommand(TargetManifest targetManifest)
        {
            ExecuteCalamariCommand("import-certificate", targetManifest);
        }

        /// <summary>
        /// Saves the script body as Scripts\&lt;action name&gt;.&lt;extension&gt; under the
        /// deployment directory. Because the file is overwritten, two steps with the same action
        /// name in the same release folder leave only the later body, and both run-script commands
        /// point at it. For example, an action named Notify gives Scripts\Notify.&lt;syntax
        /// extension&gt;.
        /// </summary>
        public void AppendRunScriptCommand(string scriptBody, ScriptSyntax syntax, TargetManifest targetManifest)
        {
            var variables = targetManifest.GetVariables();
            var scriptDirectory = Path.Combine(DeploymentDirectory(dropDirectory, variables), "Scripts");
            fileSystem.EnsureDirectoryExists(scriptDirectory);

            var scriptFileName = $"{variables.Get(SpecialVariables.Action.Name)}.{syntax.GetExtension()}";
            var scriptFilePath = Path.Combine(scriptDirectory, scriptFileName);
            log.VerboseFormat("Creating script file '{0}'", scriptFilePath);
            fileSystem.OverwriteFile(scriptFilePath, scriptBody);

            // Calamari receives the relative path, so it resolves against whatever directory the
            // launch script runs from.
            var calamariScriptPath = Path.Combine("Scripts", scriptFileName);

            ExecuteCalamariCommand("run-script", targetManifest,
                new KeyValuePair<string, string>("-script", "\"" + calamariScriptPath + "\""));
        }

        /// <summary>
        /// Runs a script that ships inside a staged package; variable substitution is always
        /// switched on for the script file.
        /// </summary>
        public void AppendRunScriptFromPackageCommand(StagedPackage stagedPackage, string scriptFileName,
            string scriptParameters, TargetManifest targetManifest)
        {
            var options = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("-package", "\"" + Path.Combine("Packages", Path.GetFileName(stagedPackage.FullPathOnRemoteMachine)) + "\""),
                new KeyValuePair<string, string>("-script", "\"" + scriptFileName + "\""),
                new KeyValuePair<string, string>("-substituteVariables", "true")
            };

            // An empty or null parameter string adds no flag at all. A non-empty one is escaped
            // for PowerShell because it ends up as literal text in the generated .ps1.
            if (!string.IsNullOrEmpty(scriptParameters))
            {
                options.Add(new KeyValuePair<string, string>("-scriptParameters", ScriptParametersPlaceholder.EscapeForPowerShell(scriptParameters)));
            }

            ExecuteCalamariCommand("run-script", targetManifest, options.ToArray());
        }

        /// <summary>
        /// The order matters: the password check comes first, so nothing is written for a step that
        /// is bound to fail. Calamari must exist before any command refers to
        /// Calamari\Calamari.exe.
        /// </summary>
        private void ExecuteCalamariCommand(string command, TargetManifest targetManifest, params KeyValuePair<string, string>[] options)
        {
            AssertEncryptionPasswordSuppliedIfRequired(targetManifest);
            EnsureCalamariHasBeenDropped(targetManifest.GetInsensitiveVariables());

            log.Verbose($"Appending {command} command to offline-deploy script");
            AppendCalamariCommandWithVariablesFiles(command, targetManifest, options);
        }

        /// <summary>
        /// Extracts the bundled Calamari package into the deployment directory's Calamari folder
        /// once. Success.txt is written only after extraction completes, so an interrupted run
        /// leaves no marker, and the next call purges the folder and extracts again.
        /// </summary>
        private void EnsureCalamariHasBeenDropped(VariableDictionary variables)
        {
            var drop = Path.Combine(DeploymentDirectory(dropDirectory, variables), "Calamari");
            using (clusterWideMutex.Acquire(MutexName(drop),
                $"Calamari is already being copied into the same drop location by another process: {drop}", taskContext.CancellationToken))
            {
                var targetCalamari = Path.Combine(drop, "Success.txt");
                if (fileSystem.FileExists(targetCalamari))
                    return;

                fileSystem.EnsureDirectoryExists(drop);
                // Purging clears any partial extraction left by an earlier run that failed before
                // the marker was written.
                fileSystem.PurgeDirectory(drop, DeletionOptions.TryThreeTimes);
                using (var contents = bundledPackageStore.OpenPackageStream("Calamari", Common.CompressionType.Zip))
                    bundledPackageStore.GetPackageExtractor().Install(contents, drop, log, true);

                fileSystem.OverwriteFile(targetCalamari, "");
            }
        }

        /// <summary>
        /// Records the deployment in a journal stored at project level, one folder above the
        /// release folder, so entries for all releases of the project share one journal. The entry
        /// gets a fresh GUID, the environment, tenant, project and package identifiers, the
        /// retention policy set, a UTC timestamp from DateTime.UtcNow, and the release folder path
        /// for later cleanup.
        /// </summary>
        private void WriteDeploymentJournal(TargetManifest targetManifest)
        {
            var variables = targetManifest.GetVariables();
            var deploymentJournal = new DeploymentJournal(fileSystem, taskContext, clusterWideMutex, ProjectDeploymentsDirectory(dropDirectory, variables));
            deploymentJournal.AddJournalEntry(new JournalEntry(
                Guid.NewGuid().ToString(),
                variables.Get(SpecialVariables.Environment.Id),
                variables.Get(SpecialVariables.Deployment.Tenant.Id),
                variables.Get(SpecialVariables.Project.Id),
                variables.Get(SpecialVariables.Action.Package.PackageId),
                variables.Get(SpecialVariables.Action.Package.PackageVersion),
                variables.Get(SpecialVariables.RetentionPolicySet),
                DateTime.UtcNow,
                DeploymentDirectory(dropDirectory, variables)));
        }

        /// <summary>
        /// Each DeploymentDirectory overload resolves to the same layout; this one reads the names
        /// from a package acquisition context.
        /// </summary>
        private string DeploymentDirectory(string dropTarget, PackageAcquisitionContext context)
        {
            return DeploymentDirectory(dropTarget, context.TenantName, context.EnvironmentName, context.ProjectName, context.ReleaseNumber);
        }

        private string DeploymentDirectory(string dropTarget, VariableDictionary variables)
        {
            var tenantName = variables.Get(SpecialVariables.Deployment.Tenant.Name);
            var environmentName = variables.Get(SpecialVariables.Environment.Name);
            var projectName = variables.Get(SpecialVariables.Project.Name);
            var releaseNumber = variables.Get(SpecialVariables.Release.Number);

            return DeploymentDirectory(dropTarget, tenantName, environmentName, projectName, releaseNumber);
        }

        /// <summary>
        /// Appends the release number unchanged to the project folder. For example, drop D:\Drop,
        /// an empty tenant, environment Prod, project Shop and release 1.2.0 give
        /// D:\Drop\Prod\Shop\1.2.0.
        /// </summary>
        public string DeploymentDirectory(string dropTarget, string tenantName, string environmentName, string projectName, string releaseNumber)
        {
            return Path.Combine(ProjectDeploymentsDirectory(dropTarget, tenantName, environmentName, projectName), releaseNumber);
        }

        private string ProjectDeploymentsDirectory(string root, VariableDictionary variables)
        {
            return ProjectDeploymentsDirectory(root,
                variables.Get(SpecialVariables.Deployment.Tenant.Name),
                variables.Get(SpecialVariables.Environment.Name),
                variables.Get(SpecialVariables.Project.Name));
        }

        /// <summary>
        /// Tenant and environment segments are optional, but the project segment is always added
        /// after RemoveInvalidFileNameChars has cleaned it.
        /// </summary>
        private string ProjectDeploymentsDirectory(string root, string tenantName, string environmentName, string projectName)
        {
            root = AppendNameIfProvided(root, tenantName);
            root = AppendNameIfProvided(root, environmentName);
            var validProjectDirectory = fileSystem.RemoveInvalidFileNameChars(projectName);
            return Path.Combine(root, validProjectDirectory);
        }
        
        /// <summary>
        /// A null or whitespace name leaves root unchanged; otherwise the cleaned name becomes a
        /// new path segment. For example, root D:\Drop with name "  " stays D:\Drop.
        /// </summary>
        string AppendNameIfProvided(string root, string name)
        {
            return String.IsNullOrWhiteSpace(name) ? root : Path.Combine(root, fileSystem.RemoveInvalidFileNameChars(name));
        }

        /// <summary>
        /// Always adds a -variables flag for the plain variables file. The sensitive-variables
        /// flags are added only when the manifest has sensitive variables. CreateVariablesFile must
        /// run before CreateSensitiveVariablesFile, because only the first one creates the
        /// Variables folder.
        /// </summary>
        private void AppendCalamariCommandWithVariablesFiles(string command, TargetManifest variables, params KeyValuePair<string, string>[] options)
        {
            var variablesFile = CreateVariablesFile(variables);
            var allOptions = options.Concat(new[] { new KeyValuePair<string, string>("-variables", "\"" + variablesFile + "\"") }).ToList();

            if (variables.HasSensitiveVariables)
            {
                var sensitiveVariablesFile = CreateSensitiveVariablesFile(variables);
                // Hack to get both things into the 'install flags' list, assuming that we have a simple key/value pair
                // Quote the file name as it may contain spaces
                allOptions.Add(new KeyValuePair<string, string>("-sensitiveVariables \"" + sensitiveVariablesFile + "\"", string.Empty));
                // Written as the literal text $PasswordArg, which PowerShell expands when the
                // script runs. The launch script header sets it to the password flag only when a
                // .variables.secret file is present.
                allOptions.Add(new KeyValuePair<string, string>("$PasswordArg", string.Empty));
            }

            AppendCalamariCommand(command, variables, allOptions.ToArray());
        }

        /// <summary>
        /// Renders each option as "key value" joined by spaces and wraps the call in a block that
        /// runs only while $Result is still 0, so the first failing command skips every later step.
        /// For example, run-script with -script "Scripts\a.ps1" produces: &amp;
        /// "Calamari\Calamari.exe" run-script -script "Scripts\a.ps1" -variables "Variables\...".
        /// </summary>
        private void AppendCalamariCommand(string command, TargetManifest variables, params KeyValuePair<string, string>[] options)
        {
            var additionalOptions = options.ToList();
            var scriptFile = EnsureDeploymentScriptFileExists(variables);

            // Explicit CRLF line endings are used regardless of the platform this worker runs on.
            var section = "\r\n" +
                $"If ($Result -eq 0) {{{"\r\n"}" +
                $"    & \"Calamari\\Calamari.exe\" {command} {string.Join(" ", additionalOptions.Select(x => x.Key + " " + x.Value))}{"\r\n"}" +
                $"    $Result = $LASTEXITCODE{"\r\n"}" +
                "}" + "\r\n";

            // The lock makes each section land whole, even when several steps append to the same
            // launch script at the same time.
            using (clusterWideMutex.Acquire(MutexName(scriptFile),
                $"Another process is already building the deployment script for the offline drop: {scriptFile}", taskContext.CancellationToken))
            {
                fileSystem.AppendToFile(scriptFile, section);   
            }
        }

        /// <summary>
        /// Returns the path of &lt;machine&gt;.&lt;project&gt;.&lt;deployment id&gt;.ps1 in the
        /// deployment directory, creating it together with a .cmd launcher on first use. Later
        /// steps of the same deployment find the file and append to it.
        /// </summary>
        string EnsureDeploymentScriptFileExists(TargetManifest targetManifest)
        {
            var context = targetManifest.GetVariables();
            var destinationDirectory = DeploymentDirectory(dropDirectory, context);
            var targetFilePrefix = $"{context.Get(SpecialVariables.Machine.Name)}.{context.Get(SpecialVariables.Project.Name)}";
            var targetFileBase = Path.Combine(destinationDirectory, targetFilePrefix + "." + context.Get(SpecialVariables.Deployment.Id));
            var psTargetFileName = targetFileBase + ".ps1";
            var cmdTargetFileName = targetFileBase + ".cmd";
            
            using (clusterWideMutex.Acquire(MutexName(psTargetFileName),
                $"Another process is already building the offline drop launch scripts: {psTargetFileName}", taskContext.CancellationToken))
            {
                if (File.Exists(psTargetFileName)) //we need to append over any existing files
                    return psTargetFileName;

                // The prefix <machine>.<project> matches launch files left by earlier deployment
                // ids of the same machine and project, so only the current pair remains. Deletion
                // failures are ignored.
                foreach (var file in fileSystem.EnumerateFiles(destinationDirectory, targetFilePrefix + "*.*"))
                {
                    log.VerboseFormat("Removing previous offline deployment file '{0}'", file);
                    fileSystem.DeleteFile(file, DeletionOptions.TryThreeTimesIgnoreFailure);
                }

                // The header exports the applications and journal locations as environment
                // variables, sets $Result to 0 so the first guarded block runs, and prompts for
                // the decryption password only when an encrypted variables file exists. The braces
                // are doubled because this is an interpolated string.
                var beginScript = $@"
$env:TentacleApplications = ""{applicationsDirectory}""
$env:TentacleJournal = ""{Path.Combine(octopusWorkingDirectory, "DeploymentJournal.xml")}""

# Taking a secure password and converting to plain text
Function ConvertTo-PlainText( [security.securestring]$secure ) {{
    $marshal = [Runtime.InteropServices.Marshal]
    $marshal::PtrToStringAuto( $marshal::SecureStringToBSTR($secure) )
}}

# Set initial result to 'success'
$Result = 0

If (Test-Path ""Variables\*{sensitiveVariablesFileExtension}"")
{{
    $Password = ConvertTo-PlainText (Read-Host ""Enter your password to decrypt sensitive-variables:"" -AsSecureString)
    $PasswordArg=""-sensitiveVariablesPassword=`""""+ $Password +""`""""
}}
";
                // The .cmd file starts PowerShell on the .ps1 by file name alone, so it has to be
                // run from the deployment directory.
                var cmdScriptCommand = $@"""{PowerShell.GetFullPath()}"" -ExecutionPolicy Bypass -NoLogo -NoProfile -File ""{Path.GetFileName(psTargetFileName)}""";

                fileSystem.OverwriteFile(psTargetFileName, beginScript);
                fileSystem.OverwriteFile(cmdTargetFileName, cmdScriptCommand);
            }

            return psTargetFileName;
        }

        /// <summary>
        /// Writes the non-sensitive variables as
        /// Variables\&lt;machine&gt;.&lt;project&gt;.&lt;action&gt;.variables.json and returns that
        /// path relative to the deployment directory. For example, Web01, Shop and Deploy give
        /// Variables\Web01.Shop.Deploy.variables.json. A later step with the same action name
        /// overwrites the file.
        /// </summary>
        private string CreateVariablesFile(TargetManifest variables)
        {
            var variableDictionary = variables.GetInsensitiveVariables();
            var destinationDirectory = DeploymentDirectory(dropDirectory, variableDictionary);
            fileSystem.EnsureDirectoryExists(Path.Combine(destinationDirectory, "Variables"));
            var relativeTargetPath = Path.Combine("Variables", $"{variableDictionary.Get(SpecialVariables.Machine.Name)}" +
                $".{variableDictionary.Get(SpecialVariables.Project.Name)}" +
                $".{variableDictionary.Get(SpecialVariables.Action.Name)}" +
                ".variables.json");
            var destinationPath = Path.Combine(destinationDirectory, relativeTargetPath);
            log.VerboseFormat("Creating variables file '{0}'", destinationPath);
            fileSystem.OverwriteFile(destinationPath, variableDictionary.SaveAsString());
            return relativeTargetPath;
        }

        /// <summary>
        /// Encrypts the sensitive variables with AesEncryption keyed by the endpoint password and
        /// writes them under the same base name as the plain file. The names and folder come from
        /// the insensitive dictionary, so both files sit side by side.
        /// </summary>
        private string CreateSensitiveVariablesFile(TargetManifest variables)
        {
            var variableDictionary = variables.GetInsensitiveVariables();
            var sensitiveVariableDictionary = variables.GetSensitiveVariables();
            var destinationDirectory = DeploymentDirectory(dropDirectory, variableDictionary);
            var relativeTargetPath = Path.Combine("Variables", $"{variableDictionary.Get(SpecialVariables.Machine.Name)}" +
                $".{variableDictionary.Get(SpecialVariables.Project.Name)}" +
                $".{variableDictionary.Get(SpecialVariables.Action.Name)}" +
                $"{sensitiveVariablesFileExtension}");

            var destinationPath = Path.Combine(destinationDirectory, relativeTargetPath);
            log.VerboseFormat("Creating encrypted sensitive variables file '{0}',", destinationPath);
            fileSystem.WriteAllBytes(destinationPath, new AesEncryption(encryptionPassword).Encrypt(sensitiveVariableDictionary.SaveAsString()));

            return relativeTargetPath;
        }

        /// <summary>
        /// Throws a ControlledFailureException before any file is written for the step.
        /// </summary>
        void AssertEncryptionPasswordSuppliedIfRequired(TargetManifest targetManifest)
        {
            if (targetManifest.HasSensitiveVariables && string.IsNullOrEmpty(encryptionPassword))
                throw new ControlledFailureException("This project contains sensitive-variables, but your offline-drop target does not have an encryption password set.");
        }
        
        /// <summary>
        /// Prefixes the path with the runtime type name. For example, D:\Drop gives
        /// OfflineDropBatch_D:\Drop.
        /// </summary>
        private string MutexName(string filePath)
        {
            return $"{GetType().Name}_{filePath}";
        }

        /// <summary>
        /// Opens the same project-level journal that WriteDeploymentJournal fills and applies the
        /// retention policy to it, using the injected clock for age calculations.
        /// </summary>
        public void Clean(string retentionPolicySet, RetentionUnit unit, int quantity, TargetManifest targetManifest)
        {
            var variables = targetManifest.GetVariables();
            var deploymentJournal = new DeploymentJournal(fileSystem, taskContext, clusterWideMutex, ProjectDeploymentsDirectory(dropDirectory, variables));
            var policy = new RetentionPolicy(fileSystem, deploymentJournal, clock);
            policy.ApplyRetentionPolicy(retentionPolicySet, unit, quantity);
        }
    }
}
