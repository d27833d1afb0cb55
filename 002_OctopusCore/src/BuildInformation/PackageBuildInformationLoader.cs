/*
 * Loads stored build information for a batch of packages with a single SQL query. Package id and
 * version pairs go to the database as a table-valued parameter that is joined against the
 * BuildInformation table. The returned rows are then matched back to the input packages in memory.
 * The single-package method wraps the batch method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Packages;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using Octopus.Versioning;

namespace Octopus.Core.BuildInformation
{
    public class PackageBuildInformationLoader
    {
        readonly IDocumentStore<BuildInformationPersistenceModel, string> buildInformationStore;

        public PackageBuildInformationLoader(
            IDocumentStore<BuildInformationPersistenceModel, string> buildInformationStore)
        {
            this.buildInformationStore = buildInformationStore;
        }

        public async ValueTask<BuildInformationPersistenceModel> GetBuildInformation(IPackage package,
            CancellationToken cancellationToken)
        {
            var buildInformation = await GetBuildInformation(new[] { package }, cancellationToken);
            // A one-element batch yields one tuple, so this returns its model, or null when
            // nothing is stored for the package.
            return buildInformation.FirstOrDefault().Item2;
        }

        public async Task<IEnumerable<(IPackage, BuildInformationPersistenceModel)>> GetBuildInformation(IPackage[] packages,
            CancellationToken cancellationToken)
        {
            // Empty input returns an empty result without opening a query executor.
            if (packages.None()) return [];

            //Table Value Parameter Approach
            var packagesDataTable = new DataTable { Columns = { nameof(BuildInformationPersistenceModel.PackageId), nameof(BuildInformationPersistenceModel.Version) } };
            // Rows follow the column order declared above, id and then version text, to line up
            // with the database table type named below.
            foreach (var package in packages)
            {
                packagesDataTable.Rows.Add(package.PackageId, package.Version.ToString());
            }

            var packageIdAndVersions = new SqlParameter
            {
                SqlDbType = SqlDbType.Structured,
                TypeName = "dbo.PackageIdAndVersion",
                Value = packagesDataTable,
            };

            IReadQueryExecutor queryExecutor = await buildInformationStore.GetQueryExecutorAsync(cancellationToken);
            var result = await queryExecutor
                .QueryFromSql<BuildInformationPersistenceModel>(
                    $@"select b.* from BuildInformation b
   inner join {packageIdAndVersions} p 
   on p.PackageId = b.PackageId AND p.Version = b.Version")
                .ToArrayAsync(cancellationToken);

            //lookup by package id and version for faster performance when mapping to result
            var buildInformationLookup = result.ToLookup(x => new PackageVersionValue(x.PackageId.ToLower(), x.Version),// lower case so that it can ignore case
                x => x);

            //map results back to packages
            return packages.Select(package =>
            {
                // Keys lowercase the package id on both sides, so "My.Package" 1.0.0 finds a row
                // stored as "my.package" 1.0.0, and versions compare through the record's
                // equality. A package with no row gets null, and one with several rows gets the
                // first. The returned sequence is lazy and repeats these lookups on each
                // enumeration.
                var buildInformation = buildInformationLookup[new PackageVersionValue(package.PackageId.ToLower(), package.Version)]
                    .FirstOrDefault();
                return (package, buildInformation);
            });
        }
    }

    /// <summary>
    /// Record value equality lets this type serve as the lookup key built above.
    /// </summary>
    internal record PackageVersionValue(string PackageId, Octopus.Versioning.IVersion Version);
}
