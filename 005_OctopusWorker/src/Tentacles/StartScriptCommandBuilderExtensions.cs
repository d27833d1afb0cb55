/*
 * Extends StartScriptCommandBuilder. It attaches variable files and fills the
 * {{VariablesArgument}} and {{ScriptFile}} placeholders in the script body. It can also rewrap a
 * built command so it runs under /bin/bash through the SSH bootstrapping extension.
 */
using Halibut;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Ssh;
using System.Collections.Generic;

namespace Octopus.Worker.Tentacles
{
    public static class StartScriptCommandBuilderExtensions
    {
        public static StartScriptCommandBuilder WithTargetManifest(this StartScriptCommandBuilder commandBuilder, TargetManifest targetManifest)
        {
            // With a null manifest these stay empty, so the placeholder is replaced by an empty
            // string and no files or arguments are added.
            var variablesArgument = string.Empty;
            var extraArguments = new string[0];
            var files = new List<ScriptFile>();

            if (targetManifest != null)
            {
                var insensitiveVariables = targetManifest.GetInsensitiveVariables();
                var insensitiveVariablesString = insensitiveVariables.SaveAsString();

                // Insensitive variables are always sent as Variables.json, and the script is told
                // to load them with -variables.
                files.Add(new ScriptFile("Variables.json", DataStream.FromString(insensitiveVariablesString)));
                variablesArgument = "-variables \"Variables.json\"";

                // Sensitive variables go to a separate Variables.secret file that is given the
                // manifest's encryption key. The script body refers to $variablePassword, and the
                // -variablePassword argument supplies that same key.
                if (targetManifest.HasSensitiveVariables)
                {
                    files.Add(new ScriptFile(
                        "Variables.secret",
                        DataStream.FromString(targetManifest.GetSensitiveVariables().SaveAsString()),
                        targetManifest.EncryptionKey));
                    variablesArgument += " -sensitiveVariables \"Variables.secret\" $variablePassword";
                    extraArguments = new[] {"-variablePassword", targetManifest.EncryptionKey};
                }
            }

            return commandBuilder
                .WithReplacementInScriptBody("{{VariablesArgument}}", variablesArgument)
                .WithArguments(extraArguments)
                .WithFiles(files.ToArray());
        }

        public static StartScriptCommandBuilder WithBootstrappedScript(this StartScriptCommandBuilder commandBuilder, string bootstrapperBody, string bootstrappedBody, ScriptSyntax syntax)
        {
            // The real script is shipped as a UTF-8 file with a BOM named Script.<extension for
            // the syntax>. The bootstrapper body becomes the script body and finds that file
            // through the {{ScriptFile}} placeholder.
            var scriptBodyBytes = bootstrappedBody.EncodeInUtf8Bom();
            var scriptFileName = $"Script.{syntax.GetExtension()}";

            return commandBuilder
                .WithScriptBody(bootstrapperBody)
                .WithReplacementInScriptBody("{{ScriptFile}}", scriptFileName)
                .WithFiles(new ScriptFile(scriptFileName, DataStream.FromBytes(scriptBodyBytes)));
        }

        /// <summary>
        /// Builds the command as configured so far, then starts a fresh builder. The fresh builder
        /// carries over the original arguments, files, isolation level and mutex timeout, and takes
        /// the task id from the task context.
        /// </summary>
        public static StartScriptCommand InvokeWithBash(this StartScriptCommandBuilder commandBuilder, SshPaths sshPaths, ITaskContext taskContext)
        {
            var command = commandBuilder.Build();

            // In the interpolated string, {{{{ScriptFile}}}} yields the literal {{ScriptFile}}
            // placeholder. The original arguments are joined with spaces onto the bash line and
            // are also passed again through WithArguments.
            return Ssh.StartScriptCommandBuilderExtensions
                .WithBootstrappedScript(new StartScriptCommandBuilder(), $"/bin/bash \"{{{{ScriptFile}}}}\" {string.Join(" ", command.Arguments)}", command.ScriptBody, ScriptSyntax.Bash, sshPaths, "command")
                .WithArguments(command.Arguments)
                .WithFiles(command.Files.ToArray())
                .WithIsolation(command.Isolation)
                .WithMutexTimeout(command.ScriptIsolationMutexTimeout)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }
    }
}
