/*
 * Finds the ids of projects whose deployment process references a given package id. A SQL LIKE on
 * the stored JSON of unfrozen processes narrows the rows. UsesPackage then keeps only processes in
 * which some step action lists a package equal to the id, ignoring case. The owner ids are
 * returned without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    static class PackageUsages
    {
        public static IEnumerable<string> GetProjectIds(string packageId, IOctopusQueryExecutor queryExecutor)
        {
            return queryExecutor
                .AsUserWithAllPermissions()
                .Query<DeploymentProcess>()
                .Where("[IsFrozen] = 0")
                .Where("[JSON] LIKE @packageId")
                .LikeParameter("packageId", packageId)
                .Stream()
                .Where(p => UsesPackage(p, packageId))
                .Select(p => p.OwnerId)
                .Distinct();
        }

        static bool UsesPackage(DeploymentProcess deploymentProcess, string packageId)
        {
            return deploymentProcess.Steps.Any(s => s.Actions
                .Any(a => a.Packages.Any(p => p.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase))));
        }
    }
}
