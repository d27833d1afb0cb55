/*
 * Helpers for upgrade scripts that fill the RelatedDocument table with (Id, Table,
 * RelatedDocumentId, RelatedDocumentTable) rows. MigrateFromJson scans every Json column of a
 * table with regexes, and each regex is tied to a target table name.
 * MigrateReferenceCollectionColumn splits a pipe-delimited RelatedDocumentIds column and uses a
 * function from the caller to name each target table. Both methods drop duplicate rows and pass
 * them to InsertRelatedDocuments, which writes them as parameterized multi-row INSERTs.
 * PrintExpectedTimeFor only logs counts, sizes and a rough time estimate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Shared.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;

namespace Octopus.Core.UpgradeScripts.Helpers;

public abstract class RelatedDocumentTableMigration : DbCommandUpgradeScript
{
    /// <summary>
    /// Estimates minutes as the total size in MB divided by 1024, rounded up. For example, tables
    /// of 300 MB and 900 MB give ceiling(1200/1024) = 2. Any nonzero total under 1024 MB gives 1.
    /// </summary>
    protected void PrintExpectedTimeFor(Func<IDbCommand> commandFactory, IUpgradeLog log, params string[] tables)
    {
        var items = tables.Select(t => new { t, countAndSize = GetCountAndSize(commandFactory, t) })
            .Select(a => new
            {
                TableName = a.t,
                a.countAndSize.Count,
                a.countAndSize.Size
            })
            .ToArray();

        foreach (var item in items)
        {
            log.LogInformation($"{item.Count} rows in {item.TableName} ({item.Size:n2}MB)");
        }

        var totalSize = items.Sum(t => t.Size);
        var eta = (int)Math.Ceiling(totalSize / 1024);

        log.LogInformation($"Extracting related document references. This will take about {eta} minute(s) depending on server size.");
    }

    private (int Count, double Size) GetCountAndSize(Func<IDbCommand> commandFactory, string table)
    {
        using (var cmd = commandFactory())
        {
            // The timeout is raised to its maximum because counting and summing large tables can
            // run long.
            cmd.CommandTimeout = int.MaxValue;
            cmd.CommandText = "SELECT count(*) FROM dbo." + table;
            var countResult = cmd.ExecuteScalar();
            var count = (int)countResult;

            cmd.CommandText = "SELECT Sum(DataLength(json)/2) FROM dbo." + table;
            var scalarResult = cmd.ExecuteScalar();
            // A NULL sum, as from an empty table, ends up as size 0.
            var size = (scalarResult as long?).GetValueOrDefault();

            if (size == 0)
            {
                return (count, 0);
            }

            // Converts the summed value to MB, for example 5,242,880 / 1024 / 1024 = 5.00.
            return (count, size / 1024d / 1024d);
        }
    }

    /// <summary>
    /// Every row's Json is matched against every regex in the map. Each match becomes a row holding
    /// the source Id, the match text and that regex's table. All rows are held in memory until the
    /// insert.
    /// </summary>
    protected void MigrateFromJson(Func<IDbCommand> commandFactory, string tableName,
        IReadOnlyList<(Regex regex, string tableName)> regexToTableNameMap, IUpgradeLog log)
    {
        log.LogInformation("Finding ids in " + tableName);
        var stopWatch = Stopwatch.StartNew();

        var count = 0;
        var relatedDocuments = new List<(string Id, string RelatedDocumentId, string RelatedDocumentTable)>();

        using (var cmd = commandFactory())
        {
            // The total count is used only for the progress message logged every 100 rows.
            cmd.CommandText = "SELECT count(*) FROM dbo." + tableName;
            var countResult = cmd.ExecuteScalar();
            var totalItemCount = (int)countResult;

            cmd.CommandText = "SELECT Id, Json FROM dbo." + tableName;

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    count++;
                    if (count % 100 == 0)
                    {
                        log.LogInformation($"Looking for ids ({count} of {totalItemCount})");
                    }

                    var id = (string)reader["Id"];
                    var jsonValue = (string)reader["Json"];

                    foreach (var (regex, table) in regexToTableNameMap)
                    {
                        var matches = regex.Matches(jsonValue);
                        foreach (Match match in matches)
                        {
                            relatedDocuments.Add((id, match.Value, table));
                        }
                    }
                }
            }
        }

        // Matches longer than 210 characters are dropped. Identical tuples collapse to one,
        // because value tuples compare by value, so an id seen several times in one document is
        // inserted once.
        relatedDocuments = relatedDocuments.Where(d => d.RelatedDocumentId.Length <= 210)
            .Distinct()
            .ToList();

        log.LogInformation($"Found {relatedDocuments.Count} account references in {tableName}");
        InsertRelatedDocuments(commandFactory, tableName, relatedDocuments, log);

        log.LogInformation($"Total time for {tableName}: {stopWatch.Elapsed}");
    }

    /// <summary>
    /// parentTableName serves both as the table that is read and as the Table value stored in each
    /// inserted row.
    /// </summary>
    protected void MigrateReferenceCollectionColumn(Func<IDbCommand> commandFactory, string parentTableName, Func<string, string> getTableNameFromId, IUpgradeLog log)
    {
        var relatedDocuments = new List<(string Id, string RelatedDocumentId, string RelatedDocumentTable)>();

        using (var cmd = commandFactory())
        {
            cmd.CommandText = "SELECT Id, RelatedDocumentIds FROM " + parentTableName;

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var id = (string)reader["Id"];
                    var value = reader["RelatedDocumentIds"] as string;

                    var relatedDocumentIds = ParseReferenceCollectionColumn(value);
                    foreach (var relatedDocumentId in relatedDocumentIds)
                    {
                        var relatedDocumentTable = getTableNameFromId(relatedDocumentId);
                        relatedDocuments.Add((id, relatedDocumentId, relatedDocumentTable));
                    }
                }
            }
        }

        // The same related id listed twice for one row would otherwise insert duplicate rows.
        relatedDocuments = relatedDocuments.Distinct().ToList();
        InsertRelatedDocuments(commandFactory, parentTableName, relatedDocuments, log);
    }

    protected virtual void InsertRelatedDocuments(Func<IDbCommand> commandFactory, string tableName, IReadOnlyList<(string Id, string RelatedDocumentId, string RelatedDocumentTable)> relatedDocuments, IUpgradeLog log)
    {
        // A single quote in any Id or RelatedDocumentId aborts the whole insert before any batch
        // is written.
        if (relatedDocuments.Any(d => d.Id.Contains("'") || d.RelatedDocumentId.Contains("'")))
        {
            throw new Exception("The ids contain single quotes. Please contact Octopus support");
        }

        // Rows are grouped by BatchWithBlockSize(100), and each group becomes one INSERT with one
        // VALUES tuple per row, plus one shared @Table parameter.
        var batches = relatedDocuments.BatchWithBlockSize(100).ToArray();

        for (var i = 0; i < batches.Length; i++)
        {
            log.LogInformation($"Inserting block {i + 1} of {batches.Length}");
            using (var cmd = commandFactory())
            {
                var batch = batches[i].ToArray();
                // Index-suffixed names keep the rows of a batch apart. For a batch of two this
                // yields (@Id0, @Table, @RelatedDocumentId0, @RelatedDocumentTable0), (@Id1,
                // @Table, @RelatedDocumentId1, @RelatedDocumentTable1).
                var valueList = batch.Select((b, index) => $"(@Id{index}, @Table, @RelatedDocumentId{index}, @RelatedDocumentTable{index})");
                cmd.CommandText = "INSERT INTO RelatedDocument (Id, [Table], RelatedDocumentId, RelatedDocumentTable) VALUES " + string.Join(", ", valueList);

                AddParameter(cmd, "Table", tableName);
                for (var j = 0; j < batch.Length; j++)
                {
                    AddParameter(cmd, "Id" + j, batch[j].Id);
                    AddParameter(cmd, "RelatedDocumentId" + j, batch[j].RelatedDocumentId);
                    AddParameter(cmd, "RelatedDocumentTable" + j, batch[j].RelatedDocumentTable);
                }

                cmd.ExecuteNonQuery();
            }
        }
    }

    private static void AddParameter(IDbCommand cmd, string name, string value)
    {
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = name;
        // A null string is sent as DBNull so that the provider gets a database NULL.
        parameter.Value = (object?)value ?? DBNull.Value;
        cmd.Parameters.Add(parameter);
    }

    /// <summary>
    /// "|A|B|" gives A and B; null or an empty string gives an empty collection, and blank segments
    /// between pipes are skipped.
    /// </summary>
    private static ReferenceCollection ParseReferenceCollectionColumn(string value)
    {
        var references = (value ?? string.Empty).Split('|').Where(item => !string.IsNullOrWhiteSpace(item));
        return references.ToReferenceCollection();
    }
}
