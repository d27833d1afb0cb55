/*
 * Adds bash-specific steps to a StartScriptCommandBuilder. One attaches a target manifest's
 * variables as files and sets matching script arguments. The other wraps a script in a
 * bootstrapper that refers to it by file name. Both place their files in the SshPaths working
 * directory and fill placeholders in the script body.
 */
using System.Collections.Generic;
using System.Linq;
using Halibut;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Shared;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Util;

namespace Octopus.Worker.Ssh
{
    public static class StartScriptCommandBuilderExtensions
    {
        public static StartScriptCommandBuilder WithTargetManifest(this StartScriptCommandBuilder commandBuilder, 
            TargetManifest targetManifest, 
            SshPaths sshPaths)
        {
            // With no manifest, the {{VariablesArgument}} placeholder becomes an empty string, no
            // arguments are set and no files are attached.
            var variablesScriptArguments = string.Empty;
            var arguments = new string[]{};

            var files = new List<ScriptFile>();
            if (targetManifest != null)
            {
                // The non-sensitive variables file is always attached when a manifest exists, and
                // its quoted path is given to the -variables argument.
                files.Add(new ScriptFile(
                    sshPaths.BuildPath(sshPaths.WorkingDirectory, "variables.json"),
                    DataStream.FromString(targetManifest.GetInsensitiveVariables().SaveAsString())
                ));
                variablesScriptArguments = $"-variables \"{sshPaths.BuildPath(sshPaths.WorkingDirectory, "variables.json")}\"";
                if (targetManifest.HasSensitiveVariables)
                {
                    // Sensitive variables go into a separate file created with the encryption key.
                    // The key itself is passed as the first script argument and referenced as $1,
                    // so it is not written into the script text.
                    files.Add(new ScriptFile(
                        sshPaths.BuildPath(sshPaths.WorkingDirectory, "variables.secret"),
                        DataStream.FromString(targetManifest.GetSensitiveVariables().SaveAsString()),
                        targetManifest.EncryptionKey
                        ));
                    variablesScriptArguments += $" -sensitiveVariables=\"{sshPaths.BuildPath(sshPaths.WorkingDirectory, "variables.secret")}\" -sensitiveVariablesPassword=$1";
                    arguments = new[] {targetManifest.EncryptionKey};
                }
            }

            return commandBuilder
                .WithReplacementInScriptBody("{{VariablesArgument}}", variablesScriptArguments)
                .WithArguments(arguments)
                .WithFiles(files.ToArray());
        }

        public static StartScriptCommandBuilder WithBootstrappedScript(this StartScriptCommandBuilder commandBuilder,
            string bootstrapperBody, string bootstrappedBody, ScriptSyntax syntax, SshPaths sshPaths, string scriptName = "script")
        {
            // For example, the default scriptName "script" with an extension of "sh" gives a
            // working-directory path ending in script.sh.
            var scriptFileName = sshPaths.BuildPath(sshPaths.WorkingDirectory, $"{scriptName}."+syntax.GetExtension());
            // The bootstrapper becomes the command body and receives the file path through
            // {{ScriptFile}}. The real script is converted by PlatformTextFormatter.ToUnixString
            // and attached as that file.
            return commandBuilder.WithScriptBody(bootstrapperBody)
                .WithReplacementInScriptBody("{{ScriptFile}}", scriptFileName)
                .WithFiles(new ScriptFile(scriptFileName, DataStream.FromString(PlatformTextFormatter.ToUnixString(bootstrappedBody))));
        }
    }
}
