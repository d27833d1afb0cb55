/*
 * Extension methods that fill a StartScriptCommandBuilder for a Tentacle script.
 * WithTargetManifest ships the manifest variables as files and sets the matching command-line
 * fragment. WithBootstrappedScript stores the real script as a file that a small bootstrapper body
 * runs. InvokeWithBash builds an already configured command and rewraps it to run under bash,
 * keeping the same files, arguments and isolation settings.
 */
using System.Collections.Generic;
using Halibut;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Variables;
using Octopus.Extensibility.Actions;
using CalvaDor.Orchestration.Targets.Ssh;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public static class StartScriptCommandBuilderExtensions
    {
        public static StartScriptCommandBuilder WithTargetManifest(this StartScriptCommandBuilder commandBuilder, TargetManifest targetManifest)
        {
            // These are the defaults when there is no manifest: the {{VariablesArgument}}
            // placeholder is still replaced, with an empty string, and no files or arguments are
            // added.
            var variablesArgument = string.Empty;
            string[] arguments = {};
            var fileList = new List<ScriptFile>();

            if (targetManifest != null)
            {
                fileList.Add(new ScriptFile(
                    "Variables.json",
                    DataStream.FromString(targetManifest.GetInsensitiveVariables().SaveAsString())));
                variablesArgument = "-variables \"Variables.json\"";

                // With sensitive variables the fragment becomes -variables "Variables.json"
                // -sensitiveVariables "Variables.secret" $variablePassword, and the encryption key
                // is passed both with the secret file and as the value of the -variablePassword
                // argument.
                if (targetManifest.HasSensitiveVariables)
                {
                    fileList.Add(new ScriptFile(
                        "Variables.secret",
                        DataStream.FromString(targetManifest.GetSensitiveVariables().SaveAsString()),
                        targetManifest.EncryptionKey));
                    variablesArgument += " -sensitiveVariables \"Variables.secret\" $variablePassword";
                    arguments = new[] { "-variablePassword", targetManifest.EncryptionKey };
                }
            }

            return commandBuilder
                .WithReplacementInScriptBody("{{VariablesArgument}}", variablesArgument)
                .WithArguments(arguments)
                .WithFiles(fileList.ToArray());
        }

        public static StartScriptCommandBuilder WithBootstrappedScript(this StartScriptCommandBuilder commandBuilder,
            string bootstrapperBody, string bootstrappedBody, ScriptSyntax syntax)
        {
            // The real script is written as UTF-8 with a byte order mark, under "Script." plus the
            // syntax's extension, and the bootstrapper body refers to it through the
            // {{ScriptFile}} placeholder.
            var unicodeNonSensitiveScriptBodyBytes = bootstrappedBody.EncodeInUtf8Bom();
            var scriptFileName = "Script." + syntax.GetExtension();

            return commandBuilder
                .WithScriptBody(bootstrapperBody)
                .WithReplacementInScriptBody("{{ScriptFile}}", scriptFileName)
                .WithFiles(new ScriptFile(scriptFileName, DataStream.FromBytes(unicodeNonSensitiveScriptBodyBytes)));
        }

        public static StartScriptCommand InvokeWithBash(this StartScriptCommandBuilder commandBuilder, SshPaths sshPaths, string taskId)
        {
            // Building first fixes the original body, arguments and files, which are then copied
            // into a new builder. The original arguments are also joined with spaces onto the bash
            // command line, for example /bin/bash "{{ScriptFile}}" -variablePassword followed by
            // the key.
            var startScriptCommand = commandBuilder.Build();
            return new StartScriptCommandBuilder()
                .WithBootstrappedScript(
                    "/bin/bash \"{{ScriptFile}}\" " + string.Join(" ", startScriptCommand.Arguments),
                    startScriptCommand.ScriptBody,
                    ScriptSyntax.Bash,
                    sshPaths,
                    "command"
                )
                .WithArguments(startScriptCommand.Arguments)
                .WithFiles(startScriptCommand.Files.ToArray())
                .WithIsolation(startScriptCommand.Isolation)
                .WithMutexTimeout(startScriptCommand.ScriptIsolationMutexTimeout)
                .WithTaskId(taskId)
                .Build();
        }
    }
}
