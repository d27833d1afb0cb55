/*
 * Builds the StartScriptCommand objects that run Calamari through PowerShell. Each builder loads a
 * script template embedded in this assembly and replaces {{Name}} placeholders with values; a
 * placeholder missing from a template is simply left unchanged. The Calamari version is read once
 * from the bundle and filled into every template. Inputs such as the user script, variables or
 * package streams are attached as ScriptFile entries, under the same names the templates are
 * given, so the bootstrap script can find them in its working directory.
 */
using System.IO;
using System.Text;
using Octopus.Client.Model;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octostache;

namespace Octopus.Worker.Tentacles
{
    public class PowerShellCommandFactory : ICommandFactory
    {
        readonly string calamariVersion;
        readonly ILog log = Log.Octopus();

        public PowerShellCommandFactory(ICalamariBundle calamariBundle)
        {
            // The version is captured once, so every command from this factory names the same
            // Calamari version even if the bundle changes later.
            calamariVersion = calamariBundle.GetBundleVersion();
        }

        public StartScriptCommand HealthCheck()
        {
            // The health check goes through RunScript, so it is wrapped by the run-script template
            // with an empty Variables.json.
            return RunScript(LoadEmbeddedResource("HealthCheck.ps1"), ScriptSyntax.PowerShell, new VariableDictionary());
        }

        public StartScriptCommand DownloadPackage(string packageId, string packageVersion, string feedId, string feedUri, string feedUsername = "", string feedPassword = "", PackageCachePolicy packageCachePolicy = PackageCachePolicy.UseCache)
        {
            // The credential options are added only when non-blank. Each value is put in a
            // PowerShell single-quoted string with its quotes doubled, e.g. o'brien becomes
            // -feedUsername 'o''brien'; blank or whitespace values leave the placeholder empty, so
            // the option is omitted.
            var scriptBody = new StringBuilder(LoadEmbeddedResource("CalamariDownloadPackage.ps1"))
                .Replace("{{CalamariVersion}}", calamariVersion)
                .Replace("{{PackageId}}", packageId)
                .Replace("{{PackageVersion}}", packageVersion)
                .Replace("{{FeedId}}", feedId)
                .Replace("{{FeedUri}}", feedUri)
                .Replace("{{FeedUsername}}", !string.IsNullOrWhiteSpace(feedUsername) ? string.Format("-feedUsername '{0}'", feedUsername.Replace("'", "''")) : string.Empty)
                .Replace("{{FeedPassword}}", !string.IsNullOrWhiteSpace(feedPassword) ? string.Format("-feedPassword '{0}'", feedPassword.Replace("'", "''")) : string.Empty)
                .Replace("{{ForcePackageDownload}}", packageCachePolicy == PackageCachePolicy.DoNotUseCache ? "-forcePackageDownload" : string.Empty);

            return RunScript(scriptBody.ToString(), ScriptSyntax.PowerShell, new VariableDictionary());
        }

        public StartScriptCommand RunScript(string scriptBody, ScriptSyntax syntax, VariableDictionary variables)
        {
            // The user's script is not inlined into the template; it travels as a file, and the
            // template only receives its name.
            var command = new StringBuilder(LoadEmbeddedResource("CalamariRunScript.ps1"));
            command.Replace("{{CalamariVersion}}", calamariVersion);
            // The template's script name and the ScriptFile name below are built from the same
            // expression, so they always match.
            command.Replace("{{ScriptFile}}", "Script." + syntax.GetExtension());
            command.Replace("{{VariablesFile}}", "Variables.json");

            // Variables are serialised to JSON with SaveAsString and shipped as Variables.json,
            // the same name given to the {{VariablesFile}} placeholder.
            return new StartScriptCommand(command.ToString(), new[]
            {
                new ScriptFile("Script." + syntax.GetExtension(), Halibut.DataStream.FromString(scriptBody)),
                new ScriptFile("Variables.json", Halibut.DataStream.FromString(variables.SaveAsString()))
            });
        }
        
        public StartScriptCommand ExtractCalamariPackage(Stream calamariPackageFile)
        {
            var command = new StringBuilder(LoadEmbeddedResource("ExtractCalamariPackage.ps1"));
            command.Replace("{{CalamariVersion}}", calamariVersion);

            // This is the only command here that asks for FullIsolation, so package extraction
            // does not run alongside other scripts that respect the isolation mutex.
            return new StartScriptCommand(command.ToString(), ScriptIsolationLevel.FullIsolation, new[]
            {
                new ScriptFile("Calamari." + calamariVersion + ".nupkg",
                    Halibut.DataStream.FromStream(calamariPackageFile, p => log.UpdateProgress(p, "Uploading Calamari package")))
            });
        }

        public StartScriptCommand ApplyDelta(StoredPackage nearestLocalPackage, Stream packageDeltaFile, string fullPathOnRemoteMachine, string deltaFileName, string newFileName)
        {
            // GetBootstrapScript has already filled the version, so only the delta-specific
            // placeholders are replaced here.
            var command = GetBootstrapScript("CalamariApplyPackageDelta.ps1")
                .Replace("{{BasisFile}}", fullPathOnRemoteMachine)
                .Replace("{{FileHash}}", nearestLocalPackage.Hash)
                .Replace("{{DeltaFile}}", deltaFileName)
                .Replace("{{NewFile}}", newFileName);
            
            // Only the delta file is uploaded; the basis package is expected at
            // fullPathOnRemoteMachine, and its hash is given to the script through {{FileHash}}.
            return new StartScriptCommand(command.ToString(), new[]
            {
                new ScriptFile(deltaFileName,
                Halibut.DataStream.FromStream(packageDeltaFile, p => log.UpdateProgress(p, "Uploading package delta file")))
            });
        }
        
        public StartScriptCommand DeployPackage(StagedPackage stagedPackage, VariableDictionary variables)
        {
            // The three deploy builders differ only in template. The package is already staged on
            // the remote machine, so only its path is filled in and only the variables file is
            // uploaded.
            var command = new StringBuilder(LoadEmbeddedResource("CalamariDeployPackage.ps1"));
            command.Replace("{{CalamariVersion}}", calamariVersion);
            command.Replace("{{PackageFile}}", stagedPackage.FullPathOnRemoteMachine);
            command.Replace("{{VariablesFile}}", "Variables.json");
            
            return new StartScriptCommand(command.ToString(), new[]
            {
                new ScriptFile("Variables.json", Halibut.DataStream.FromString(variables.SaveAsString()))
            });
        }

        public StartScriptCommand DeployAzureWebApp(StagedPackage stagedPackage, VariableDictionary variables)
        {
            var command = new StringBuilder(LoadEmbeddedResource("CalamariDeployAzureWebApp.ps1"));
            command.Replace("{{CalamariVersion}}", calamariVersion);
            command.Replace("{{PackageFile}}", stagedPackage.FullPathOnRemoteMachine);
            command.Replace("{{VariablesFile}}", "Variables.json");

            return new StartScriptCommand(command.ToString(), new[]
            {
                new ScriptFile("Variables.json", Halibut.DataStream.FromString(variables.SaveAsString()))
            });
        }

        public StartScriptCommand DeployAzureCloudService(StagedPackage stagedPackage, VariableDictionary variables)
        {
            var command = new StringBuilder(LoadEmbeddedResource("CalamariDeployAzureCloudService.ps1"));
            command.Replace("{{CalamariVersion}}", calamariVersion);
            command.Replace("{{PackageFile}}", stagedPackage.FullPathOnRemoteMachine);
            command.Replace("{{VariablesFile}}", "Variables.json");

            return new StartScriptCommand(command.ToString(), new[]
            {
                new ScriptFile("Variables.json", Halibut.DataStream.FromString(variables.SaveAsString()))
            });
        }
        
        public StartScriptCommand FindPackage(string packageId, string packageVersion, string packageHash)
        {
            // The filled find script becomes the user script of RunScript, so it runs inside the
            // run-script template as Script plus its extension, rather than as the top-level
            // command.
            var command = GetBootstrapScript("CalamariFindPackage.ps1")
                .Replace("{{PackageId}}", packageId)
                .Replace("{{PackageVersion}}", packageVersion)
                .Replace("{{PackageHash}}", packageHash);

            return RunScript(command.ToString(), ScriptSyntax.PowerShell, new VariableDictionary());
        }

        /// <summary>
        /// Shared helper that loads a template and fills {{CalamariVersion}}, returning the builder
        /// so callers can chain further Replace calls.
        /// </summary>
        StringBuilder GetBootstrapScript(string fileName)
        {
            return new StringBuilder(LoadEmbeddedResource(fileName)).Replace("{{CalamariVersion}}", calamariVersion);
        }
        
        public StartScriptCommand Clean(string retentionPolicySet, RetentionUnit unit, int quantity)
        {
            var command = new StringBuilder(LoadEmbeddedResource("CalamariClean.ps1"));
            command.Replace("{{CalamariVersion}}", calamariVersion);
            command.Replace("{{RetentionPolicySet}}", retentionPolicySet);
            // Any unit other than Days maps to "releases".
            command.Replace("{{DaysOrReleasesOption}}", unit == RetentionUnit.Days ? "days" : "releases");
            command.Replace("{{DaysOrReleasesValue}}", quantity.ToString());
            
            // Clean uploads no files; every parameter is inlined into the template text.
            return new StartScriptCommand(command.ToString());
        }
        
        static string LoadEmbeddedResource(string fileName)
        {
            // Resource names follow the namespace, e.g. "HealthCheck.ps1" is looked up as
            // "Octopus.Worker.Tentacles.Scripts.HealthCheck.ps1".
            var name = typeof (PowerShellCommandFactory).Namespace + ".Scripts." + fileName;
            // If no resource has that name, GetManifestResourceStream returns null and the
            // StreamReader constructor throws ArgumentNullException.
            using (var stream = typeof (PowerShellCommandFactory).Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
