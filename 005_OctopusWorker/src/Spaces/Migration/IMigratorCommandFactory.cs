/*
 * Builds commands for moving a space. One exports the named projects to a directory, with flags to
 * leave out certificates, machines, deployments or tenants and to include task logs. The other
 * imports from a directory, optionally as a dry run and overwriting existing data. Both take a
 * password.
 */
using System.Collections.Generic;
using Octopus.Tentacle.Contracts;

namespace Octopus.Worker.Spaces.Migration
{
    public interface IMigratorCommandFactory
    {

        StartScriptCommand SpacePartialExport(string migrationDirectory, string password,
            List<string> projectNames,
            bool ignoreCertificates,
            bool ignoreMachines,
            bool ignoreDeployments,
            bool ignoreTenants,
            bool includeTaskLogs);

        StartScriptCommand SpaceImport(string migrationDirectory, string password, bool isDryRun, bool overwriteExisting);
    }
}
