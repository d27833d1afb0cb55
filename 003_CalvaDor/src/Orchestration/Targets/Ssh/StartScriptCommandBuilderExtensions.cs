/*
 * Extends StartScriptCommandBuilder for SSH targets. One method writes a manifest's variables to
 * files in the working directory and fills the {{VariablesArgument}} placeholder. The other
 * uploads a script file and runs it through a bootstrapper whose {{ScriptFile}} placeholder is
 * replaced with that file's path.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Variables;
using Octopus.Extensibility.Actions;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Util;
using System.Collections.Generic;

namespace CalvaDor.Orchestration.Targets.Ssh
{
    public static class StartScriptCommandBuilderExtensions
    {
        public static StartScriptCommandBuilder WithTargetManifest(this StartScriptCommandBuilder commandBuilder, TargetManifest targetManifest, SshPaths sshPaths)
        {
            var arguments = string.Empty;
            var positionalArguments = new string[0];
            var files = new List<ScriptFile>();

            // With no manifest the placeholder is still replaced, by an empty string, and no files
            // or positional arguments are added.
            if (targetManifest != null)
            {
                files.Add(new ScriptFile(sshPaths.BuildPath(sshPaths.WorkingDirectory, "variables.json"), Halibut.DataStream.FromString(targetManifest.GetInsensitiveVariables().SaveAsString())));
                arguments = $"-variables \"{sshPaths.BuildPath(sshPaths.WorkingDirectory, "variables.json")}\"";

                if (targetManifest.HasSensitiveVariables)
                {
                    files.Add(new ScriptFile(sshPaths.BuildPath(sshPaths.WorkingDirectory, "variables.secret"),
                        Halibut.DataStream.FromString(targetManifest.GetSensitiveVariables().SaveAsString()),
                        targetManifest.EncryptionKey));
                    // With both files the argument reads -variables "<json path>"
                    // -sensitiveVariables="<secret path>" -sensitiveVariablesPassword=$1. Both
                    // paths are built by BuildPath under the working directory.
                    arguments +=
                        $" -sensitiveVariables=\"{sshPaths.BuildPath(sshPaths.WorkingDirectory, "variables.secret")}\" -sensitiveVariablesPassword=$1";
                    // The key goes in as the first positional argument, which the script reads as
                    // $1, instead of being written into the script body. The same key is also
                    // passed along with the secret file.
                    positionalArguments = new[] { targetManifest.EncryptionKey };
                }
            }

            return commandBuilder
                .WithReplacementInScriptBody("{{VariablesArgument}}", arguments)
                .WithArguments(positionalArguments)
                .WithFiles(files.ToArray());
        }

        public static StartScriptCommandBuilder WithBootstrappedScript(this StartScriptCommandBuilder commandBuilder,
            string bootstrapperBody, string bootstrappedBody, ScriptSyntax syntax, SshPaths sshPaths, string scriptName = "script")
        {
            // With the default name and a syntax whose extension is ext, the file is script.ext in
            // the working directory.
            var scriptFilePath = sshPaths.BuildPath(sshPaths.WorkingDirectory, $"{scriptName}.{syntax.GetExtension()}");
            var bootstrapper = bootstrapperBody;

            // The bootstrapper becomes the script body and refers to the uploaded file by path.
            // That file holds bootstrappedBody after ToUnixString.
            return commandBuilder
                .WithScriptBody(bootstrapper)
                .WithReplacementInScriptBody("{{ScriptFile}}", scriptFilePath)
                .WithFiles(new ScriptFile(scriptFilePath, Halibut.DataStream.FromString(bootstrappedBody.ToUnixString())));
        }
    }
}
