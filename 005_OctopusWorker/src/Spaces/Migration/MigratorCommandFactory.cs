/*
 * Builds StartScriptCommand objects that run the migrator executable for a space partial export or
 * import on the current instance. Each method loads an embedded PowerShell template and assembles
 * a command-line string of flags. It then substitutes the executable path and that string into the
 * template's {{MigratorExe}} and {{MigratorArgs}} placeholders. Caller-supplied values go through
 * QuoteArg so that PowerShell takes them literally inside double quotes. The commands run without
 * isolation and carry the current task id.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Tasks;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using Octopus.Worker.Tentacles;
using Octopus.Worker.Spaces.Migration.Util;

namespace Octopus.Worker.Spaces.Migration
{
    public class MigratorCommandFactory : IMigratorCommandFactory
    {
        private readonly IApplicationInstanceSelector instanceSelector;
        private readonly ITaskContext taskContext;
        readonly ILogWithContext log = Log.Octopus();

        public MigratorCommandFactory(IApplicationInstanceSelector instanceSelector,
            ITaskContext taskContext)
        {
            this.instanceSelector = instanceSelector;
            this.taskContext = taskContext;
        }

        public StartScriptCommand SpacePartialExport(string migrationDirectory, string password, List<string> projectNames, bool ignoreCertificates, bool ignoreMachines, bool ignoreDeployments, bool ignoreTenants, bool includeTaskLogs)
        {
            var scriptBodyTemplate = LoadScript("MigratorSpacePartialExport.ps1");
            // The arguments start with the current instance name in plain double quotes, and every
            // later value begins with a space, so instance Main and project Web give
            // --instance="Main" --project="Web" --password=... in that order.
            var migratorArgsTemplate = new StringBuilder(
                " --instance=\"" + instanceSelector.GetCurrentInstance().InstanceName + "\"");
            // Each name adds one --project flag, so an empty list adds none.
            foreach (string projectName in projectNames)
            {
                migratorArgsTemplate.Append(
                    " --project=" + QuoteArg(projectName));
            }
            migratorArgsTemplate.Append(" --password=" + QuoteArg(password));
            migratorArgsTemplate.Append(" --directory=" + QuoteArg(migrationDirectory));
            if (ignoreCertificates)
                migratorArgsTemplate.Append(" --ignore-certificates");
            if (ignoreMachines)
                migratorArgsTemplate.Append(" --ignore-machines");
            if (ignoreDeployments)
                migratorArgsTemplate.Append(" --ignore-deployments");
            if (ignoreTenants)
                migratorArgsTemplate.Append(" --ignore-tenants");
            if (includeTaskLogs)
                migratorArgsTemplate.Append(" --include-tasklogs");
            // --console is always appended last, after the optional flags.
            migratorArgsTemplate.Append(" --console");

            string migratorExe = CommandLine.PathToOctopusMigratorExe();
            string migratorArgs = migratorArgsTemplate.ToString();

            var scriptBody = scriptBodyTemplate;
            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{MigratorExe}}", migratorExe)
                .WithReplacementInScriptBody("{{MigratorArgs}}", migratorArgs)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }

        /// <summary>
        /// Dry run and overwrite are the only caller choices here, and --include-tasklogs is always
        /// passed, whereas export makes it optional.
        /// </summary>
        public StartScriptCommand SpaceImport(string migrationDirectory, string password, bool isDryRun, bool overwriteExisting)
        {
            var scriptBodyTemplate = LoadScript("MigratorSpaceImport.ps1");
            var migratorArgsTemplate = new StringBuilder(
                " --instance=\"" + instanceSelector.GetCurrentInstance().InstanceName + "\"");
            migratorArgsTemplate.Append(" --password=" + QuoteArg(password));
            migratorArgsTemplate.Append(" --directory=" + QuoteArg(migrationDirectory));
            if (isDryRun)
                migratorArgsTemplate.Append(" --dry-run");
            if (overwriteExisting)
                migratorArgsTemplate.Append(" --overwrite");
            migratorArgsTemplate.Append(" --include-tasklogs");
            migratorArgsTemplate.Append(" --console");

            string migratorExe = CommandLine.PathToOctopusMigratorExe();
            string migratorArgs = migratorArgsTemplate.ToString();

            var scriptBody = scriptBodyTemplate;
            return new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithReplacementInScriptBody("{{MigratorExe}}", migratorExe)
                .WithReplacementInScriptBody("{{MigratorArgs}}", migratorArgs)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();
        }
        
        /// <summary>
        /// Backticks are doubled first so that the backticks added by the later replacements are
        /// not escaped again; for example a$b"c becomes "a`$b`"c", including the outer quotes.
        /// </summary>
        static string QuoteArg(string value)
        {
            // PowerShell also ends a double-quoted string at the curly quotes, and a null value
            // gives an empty argument as before.
            return "\"" + (value ?? "").Replace("`", "``").Replace("\"", "`\"").Replace("\u201C", "`\u201C").Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E").Replace("$", "`$") + "\"";
        }

        string LoadScript(string fileName)
        {
            // The resource name is the class namespace plus .Scripts. plus the file name, for
            // example Octopus.Worker.Spaces.Migration.Scripts.MigratorSpaceImport.ps1. A missing
            // resource gives a null stream, which the StreamReader constructor rejects with
            // ArgumentNullException.
            var resource = GetType().Namespace + ".Scripts." + fileName;
            using (var stream = GetType().Assembly.GetManifestResourceStream(resource))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
