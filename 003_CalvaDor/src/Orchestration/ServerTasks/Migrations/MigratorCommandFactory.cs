/*
 * Builds the shell commands that run the migrator executable for partial exports and imports. Each
 * method loads an embedded PowerShell or sh script, chosen by operating system, and assembles the
 * migrator's command-line arguments as a single string. It then fills that string and the
 * executable path into the script's placeholders. Every user-supplied value is quoted for the
 * shell that will run it, and all commands run without script isolation under the current task id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Octopus.Core.Extensions;
using Octopus.Core.Tasks;
using CalvaDor.Orchestration.ServerTasks.Migrations.Util;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Extensions.Files;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Migrations;

public class MigratorCommandFactory : IMigratorCommandFactory
{
    readonly IApplicationInstanceSelector instanceSelector;
    readonly ITaskContext taskContext;

    public MigratorCommandFactory(IApplicationInstanceSelector instanceSelector, ITaskContext taskContext)
    {
        this.instanceSelector = instanceSelector;
        this.taskContext = taskContext;
    }

    public ExecuteScriptCommand PartialExport(string migrationDirectory,
        string password,
        List<string> projectNames,
        bool ignoreCertificates,
        bool ignoreMachines,
        bool ignoreDeployments,
        bool ignoreTenants,
        bool includeTaskLogs)
    {
        var scriptBody = OperatingSystem.IsWindows() ? LoadScript("MigratorPartialExport.ps1") : LoadScript("MigratorPartialExport.sh");

        var exportMigratorArgs = new StringBuilder();
        // The instance name is wrapped in plain double quotes and is not escaped by QuoteArg.
        exportMigratorArgs.Append($" --instance=\"{instanceSelector.Current.InstanceName}\"");
        foreach (var project in projectNames)
        {
            // Each project gets its own flag, so ["A","B"] becomes ` --project="A" --project="B"`,
            // and an empty list adds nothing.
            exportMigratorArgs.Append($" --project={QuoteArg(project)}");
        }
        exportMigratorArgs.Append($" --password={QuoteArg(password)}");
        exportMigratorArgs.Append($" --directory={QuoteArg(migrationDirectory)}");
        if (ignoreCertificates) exportMigratorArgs.Append(" --ignore-certificates");
        if (ignoreMachines) exportMigratorArgs.Append(" --ignore-machines");
        if (ignoreDeployments) exportMigratorArgs.Append(" --ignore-deployments");
        if (ignoreTenants) exportMigratorArgs.Append(" --ignore-tenants");
        // Boolean options are appended only when true; there are no flags that turn a behaviour
        // back on.
        if (includeTaskLogs) exportMigratorArgs.Append(" --include-tasklogs");

        var pathToMigratorExe = CommandLine.PathToOctopusMigratorExe();
        var args = exportMigratorArgs.ToString();
        // The arguments string starts with a space, so it fits directly after the executable
        // placeholder in the script body.
        return new ExecuteShellScriptCommandBuilder(taskContext.TaskId, ScriptIsolationLevel.NoIsolation)
            .WithScriptBody(scriptBody)
            .ReplaceInScriptBody("{{MigratorExe}}", pathToMigratorExe)
            .ReplaceInScriptBody("{{MigratorArgs}}", args)
            .Build();
    }

    public ExecuteScriptCommand Import(string migrationDirectory,
        string password,
        bool isDryRun,
        bool overwriteExisting)
    {
        var scriptBody = OperatingSystem.IsWindows() ? LoadScript("MigratorImport.ps1") : LoadScript("MigratorImport.sh");

        var importMigratorArgs = new StringBuilder();
        importMigratorArgs.Append($" --instance=\"{instanceSelector.Current.InstanceName}\"");
        importMigratorArgs.Append($" --password={QuoteArg(password)}");
        importMigratorArgs.Append($" --directory={QuoteArg(migrationDirectory)}");
        if (isDryRun) importMigratorArgs.Append(" --dry-run");
        if (overwriteExisting) importMigratorArgs.Append(" --overwrite");
        // Imports always request task logs, whatever the export included.
        importMigratorArgs.Append(" --include-tasklogs");

        var pathToMigratorExe = CommandLine.PathToOctopusMigratorExe();
        var args = importMigratorArgs.ToString();
        return new ExecuteShellScriptCommandBuilder(taskContext.TaskId, ScriptIsolationLevel.NoIsolation)
            .WithScriptBody(scriptBody)
            .ReplaceInScriptBody("{{MigratorExe}}", pathToMigratorExe)
            .ReplaceInScriptBody("{{MigratorArgs}}", args)
            .Build();
    }

    static string QuoteArg(string value)
    {
        // PowerShell also ends a double-quoted string at the curly quotes, and a null value
        // gives an empty argument as before.
        value ??= "";
        // Backticks are doubled first, so the escape backticks added by later replacements are not
        // escaped again; for example a$"b becomes "a`$`"b".
        if (OperatingSystem.IsWindows())
            return "\"" + value.Replace("`", "``").Replace("\"", "`\"").Replace("\u201C", "`\u201C").Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E").Replace("$", "`$") + "\"";
        // Backslashes are escaped first for the same reason; for example a$"b becomes "a\$\"b",
        // which stops sh from expanding variables or command substitutions inside the quotes.
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`") + "\"";
    }

    string LoadScript(string fileName)
    {
        // Script file names are looked up under a "Scripts." prefix relative to this type.
        return GetType().Read("Scripts." + fileName);
    }
}
