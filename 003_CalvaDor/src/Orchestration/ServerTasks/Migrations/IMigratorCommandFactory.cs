/*
 * Builds ExecuteScriptCommand values for a migration export or import; each method only returns a
 * command for the caller to run.
 */
using System.Collections.Generic;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Tentacle.Client.Scripts.Models;

namespace CalvaDor.Orchestration.ServerTasks.Migrations
{
    public interface IMigratorCommandFactory
    {
        /// <summary>
        /// The export covers the listed projectNames. The four ignore flags and includeTaskLogs are
        /// chosen per call.
        /// </summary>
        ExecuteScriptCommand PartialExport(string migrationDirectory,
            string password,
            List<string> projectNames,
            bool ignoreCertificates,
            bool ignoreMachines,
            bool ignoreDeployments,
            bool ignoreTenants,
            bool includeTaskLogs);

        /// <summary>
        /// Takes the same migrationDirectory and password inputs as PartialExport, plus isDryRun
        /// and overwriteExisting switches.
        /// </summary>
        ExecuteScriptCommand Import(string migrationDirectory,
            string password,
            bool isDryRun,
            bool overwriteExisting);
    }
}
