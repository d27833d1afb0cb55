using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using Octopus.Core.Model;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.Data.Model;

namespace CalvaDor.Caching.DataVersion
{
    /// <summary>
    /// Provides a data version based on the SQL RowVersion data value
    /// https://www.mssqltips.com/sqlservertip/2346/determining-whether-a-sql-server-rowversion-value-may-have-changed/
    /// https://msdn.microsoft.com/en-us/library/ff878228%28v=sql.120%29.aspx
    /// https://msdn.microsoft.com/en-us/library/ms177421(v=sql.120).aspx
    /// </summary>
    public class TableDataVersionTagProvider<TModel> : IDataVersionTagProvider<TModel>
        where TModel : IHaveDataVersion, IId<object>
    {
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly Lazy<ISpacePartition> spacePartition;
        private readonly ITableNameProvider tableNameProvider;

        public TableDataVersionTagProvider(IOctopusQueryExecutor queryExecutor, Lazy<ISpacePartition> spacePartition, ITableNameProvider tableNameProvider)
        {
            this.queryExecutor = queryExecutor;
            this.spacePartition = spacePartition;
            this.tableNameProvider = tableNameProvider;
        }

        /// <summary>
        /// Hashes the table's latest rowversion, row count and any still-active rowversions into a
        /// Base64 SHA-256 tag. When a space applies, only that space's rows are counted.
        /// </summary>
        public string GetDataVersionTag()
        {
            var (schema, table) = tableNameProvider.GetSchemaAndTableNameFor<TModel>();
            var query = $@"
                SELECT MAX([DataVersion]) AS [Latest], MIN_ACTIVE_ROWVERSION() as [MinActive], COUNT_BIG(*) AS [Count] FROM [{schema}].[{table}]
                SELECT [DataVersion] FROM [{schema}].[{table}] WHERE [DataVersion] >= MIN_ACTIVE_ROWVERSION() ORDER BY [DataVersion] desc
            ";

            var paramValues = new CommandParameterValues();
            if (spacePartition.Value.GetSpaceIdOrNull<TModel>() is { } spaceId)
            {
                query = $@"
                    SELECT MAX([DataVersion]) AS [Latest], MIN_ACTIVE_ROWVERSION() as [MinActive], COUNT_BIG(*) AS [Count] FROM [{schema}].[{table}] WHERE SpaceId = @spaceId
                    SELECT [DataVersion] FROM [{schema}].[{table}] WHERE SpaceId = @spaceId AND [DataVersion] >= MIN_ACTIVE_ROWVERSION() ORDER BY [DataVersion] desc
                ";
                // Space id is passed as a parameter, while schema and table come from the table
                // name provider and are bracketed into the SQL.
                paramValues.Add("spaceId", spaceId.Value);
            }

            string tag = null;
            queryExecutor.DbContext.Database.ExecuteReader(query, paramValues, dr =>
            {
                tag = ComputeTag(dr);
            });

            // The tag stays null if the reader callback never runs, so an empty string is
            // returned, which disables 304 for this call.
            return tag ?? string.Empty;
        }

        private string ComputeTag(IDataReader dr)
        {
            // Bytes are hashed through a stream into a NullStream, so only the digest is kept and
            // no buffer grows.
            using var crypto = SHA256.Create();
            using var nStream = Stream.Null;
            using var hashStream = new CryptoStream(nStream, crypto, CryptoStreamMode.Write);

            // Move to the first record of the results
            dr.Read();

            // Read the count of the rows
            var rowCount = (long) dr["Count"];

            // If there are no rows then the tag is "Empty"
            if (rowCount == 0)
            {
                // An empty table returns the literal "Empty", not a hash, so it is stable across
                // calls.
                return "Empty";
            }

            // In case there are rows then build up the tag:
            // Always include the count of rows
            var rowCountBytes = BitConverter.GetBytes(rowCount);

            // Read the latest data version and minimum active row version in the table
            var latest = new Core.Model.DataVersion((byte[]) dr["Latest"]);
            var minActive = new Core.Model.DataVersion((byte[]) dr["MinActive"]);

            // Always include the latest in the hash
            if (latest.Version != null) hashStream.Write(latest.Version, 0, latest.Version.Length);

            // Always include the number of rows in the hash
            // This ensures that when 2 hosts are in a race to be the first to load the hash they don't load duplicates
            hashStream.Write(rowCountBytes, 0, rowCountBytes.Length);

            // There is an very unlikely but possible case that a row committed after we started reading but before we
            // we started then processed the rows we read will NOT be included in the content. This means that the tag
            // will not be in sync with the content. The tag will be refreshed during the next call and the data version check
            // will pass.

            // Only if the minimum active row is less that the latest row is there some rows we need to include in the hash
            if (minActive.CompareTo(latest) < 0)
            {
                // Include the min active in the hash
                if (minActive.Version != null) hashStream.Write(minActive.Version, 0, minActive.Version.Length);

                // We want to only read the result sets we need so move to the next result
                dr.NextResult();

                // Move to the first record of the results
                dr.Read();

                // IMPORTANT: We don't dispose the DataReader so SQL Server doesn't get confused when there
                //  are more results to send but the client stops reading

                // Read all of the data version rows from minimum (which we've already included) to latest
                while (dr.Read())
                {
                    var b = (byte[])dr[0];
                    hashStream.Write(b, 0, b.Length);
                }
            }
            
            // crypto.Hash is only available after the CryptoStream finishes the final block when
            // disposed. Reading it earlier needs that flush to have happened.
            hashStream.FlushFinalBlock();
            return Convert.ToBase64String(crypto.Hash ?? throw new InvalidOperationException("Hash failed in " + GetType().Name + ".ComputeTag"));
        }

    }
}
