/*
 * Rewrites a Tentacle script command so it runs under /bin/bash. The original body becomes a
 * script file in the working directory, and a new body exports Tentacle path variables, changes
 * into that directory and calls bash on the file with the original arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Halibut;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;
using CalvaDor.Orchestration.Targets.Ssh;
using Octopus.Shared.Util;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public static class StartScriptCommandBuilderExtensionMethods
{
    /// <summary>
    /// If bash --version fails, this prints the missing-shell message to stderr. The exit 1 only
    /// ends the subshell, so the following test sees status 1 and the whole command exits 127.
    /// </summary>
    public static string CheckBashExistsCommand => $"{BashShellCommand} --version 2>/dev/null 1>&2 || (echo >&2 \""
                                                   + $"{BashShellCommand}"
                                                   + " shell missing.\" && exit 1); "
                                                   + "if test \"$?\" -ne 0; then exit 127; fi;";


    public const string BashShellCommand = "/bin/bash";

    public static ExecuteScriptCommand ConfigureToInvokeWithBash(
        this ExecuteScriptCommandBuilder commandBuilder,
        SshBashPaths sshBashPaths
    )
    {
        // StringBuilder.AppendLine uses Environment.NewLine, so on Windows the exports would end
        // in CRLF; they are converted to LF for bash.
        var commonEnvironmentSetup = SetCommonEnvironmentVariablesFragment(sshBashPaths).EnsureUnixLineEndings();
        
        // Built first to capture the original body and arguments before WithScriptBody replaces
        // the body; Build runs again at the end with the new body and file.
        var command = commandBuilder.Build();

        var scriptFileName = sshBashPaths.BuildPath(sshBashPaths.WorkingDirectory,
            $"command.{ScriptSyntax.Bash.GetExtension()}");

        var wrapperScript = $"{commonEnvironmentSetup}\n" +
                            $"cd \"{sshBashPaths.WorkingDirectory}\" || exit 1\n" +
                            $"{BashShellCommand} \"{scriptFileName}\" {string.Join(" ", command.Arguments)}";

        return commandBuilder
            .WithScriptBody(wrapperScript)
            .WithScriptFile(new ScriptFile(scriptFileName, DataStream.FromString(PlatformTextFormatter.ToUnixString(command.ScriptBody))))
            .Build();
    }

    static string SetCommonEnvironmentVariablesFragment(IBashPaths bashPaths)
    {
        return SetEnvironmentVariablesFragment(new Dictionary<string, string?>
        {
            { "TentacleHome", bashPaths.TentacleHome },
            { "TentacleApplications", bashPaths.TentacleApplications },
            { "TentacleJournal", bashPaths.TentacleJournal },
            { "TentacleInstanceName", bashPaths.TentacleInstanceName }
        });
    }

    static string SetEnvironmentVariablesFragment(IEnumerable<KeyValuePair<string, string?>> environmentVariables)
    {
        var commandLineBuilder = new StringBuilder("");
        foreach (var environmentVariable in environmentVariables)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again: the value a"b\c is written as export X="a\"b\\c". A
            // null value gives an empty string.
            commandLineBuilder.AppendLine($"export {environmentVariable.Key}=\"{environmentVariable.Value?.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"");
        }

        return commandLineBuilder.ToString();
    }

}
