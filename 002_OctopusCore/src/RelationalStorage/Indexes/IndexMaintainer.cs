/*
 * Finds SQL Server indexes on user tables that are not on an embedded approved list, logs a
 * warning for each one, and reports whether any were found. The steps run in order: the approved
 * names are read from an embedded resource, a catalog query lists named indexes outside the sys
 * schema and the sysdiagrams table, names not on the list are sorted by schema and then by index
 * name, and each one is loaded in full through IndexLoader before it is logged.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Octopus.Diagnostics.OpenTelemetry;
using Serilog;

namespace Octopus.Core.RelationalStorage.Indexes
{
    public class IndexMaintainer
    {
        private readonly IRawSqlQueryExecutor queryExecutor;
        private readonly ILogger logger;

        public IndexMaintainer(IRawSqlQueryExecutor queryExecutor, ILogger logger)
        {
            this.queryExecutor = queryExecutor;
            this.logger = logger;
        }

        public bool WarnAboutUnexpectedIndexes()
        {
            logger.Information("Searching for indexes that might upset the database upgrade process...");
            using var activity = ActivitySources.Startup.StartActivity("IndexMaintainer.WarnAboutUnexpectedIndexes"); 

            var extraIndexNames = GetExtraIndexNames();
            
            var indexes = LoadIndexes(extraIndexNames);
            
            LogExtraIndexes(indexes);

            // True means at least one index is not on the approved list; logging has already
            // happened by this point.
            return indexes.Any();
        }

        /// <summary>
        /// Type 'U' limits the results to user tables, and rows with a null name are heaps, which
        /// are not named indexes.
        /// </summary>
        string SelectIndexesQuery() =>
            @"SELECT s.name as SchemaName, i.name as Name
FROM sys.indexes i
INNER JOIN sys.objects o on i.object_id = o.object_id
  INNER JOIN sys.schemas s on o.schema_id = s.schema_id
WHERE o.[type] = 'U'
  AND i.name is not null
  AND s.name <> 'sys'
  AND o.name <> 'sysdiagrams'";

        private IEnumerable<(string schemaName, string indexName)> GetExtraIndexNames()
        {
            var results = new List<(string schemaName, string indexName)>();
            var approvedIndexes = LoadApprovedIndexes();

            queryExecutor.ExecuteReader(SelectIndexesQuery(), dr =>
            {
                while (dr.Read())
                {
                    var schema = dr.GetString(0);
                    var name = dr.GetString(1);
                    // Names are matched as "schema.name", e.g. index IX_A in schema dbo is looked
                    // up as "dbo.IX_A", using the HashSet's default case-sensitive comparison.
                    if (!approvedIndexes.Contains(schema + "." + name))
                        results.Add((schema, name));
                }
            });

            // The ordering makes the warnings appear grouped by schema and alphabetical within
            // each schema.
            return results.OrderBy(x => x.schemaName)
                .ThenBy(x => x.indexName);
        }

        private static HashSet<string> LoadApprovedIndexes()
        {
            // The resource name is built from the Schema type's namespace; if no such resource
            // exists the stream is null and constructing the reader throws.
            var resourceName = typeof(Schema).Namespace + ".Indexes.approved.txt";
            using var stream = typeof(Schema).Assembly.GetManifestResourceStream(resourceName);

            var approved = new HashSet<string>(2000);
            using var reader = new StreamReader(stream!);
            var line = reader.ReadLine();
            while (line != null)
            {
                // Lines starting with # are skipped. Every other line, including a blank one, is
                // added exactly as read, with no trimming.
                if (!line.StartsWith('#'))
                    approved.Add(line);
                line = reader.ReadLine();
            }

            return approved;
        }

        private ICollection<Index> LoadIndexes(IEnumerable<(string schemaName, string indexName)> indexNames)
        {
            var indexLoader = new IndexLoader(queryExecutor);

            // ToArray loads every listed index immediately rather than waiting until the
            // collection is enumerated.
            return indexNames.Select(i => indexLoader.Load(i.schemaName, i.indexName)).ToArray();
        }

        private void LogExtraIndexes(ICollection<Index> indexes)
        {
            foreach (var index in indexes)
                logger.Warning("Unexpected index: {Index:l}", index);
        }
    }
}
