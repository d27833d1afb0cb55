/*
 * Checks before a database upgrade that every user-table column has the same collation as the
 * database named by the connection string's initial catalog. It first reads the database's
 * collation and fails at once if that comes back blank. It then queries the mismatched columns
 * through the raw SQL executor and turns them into a pass or fail message. The boolean result and
 * message are consumed by the upgrade coordinator's pre-condition run.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Links;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Initialization
{
    /// <summary>
    /// Ensures that all columns in the database are using the database's default collation.
    ///
    /// All columns need to use the same collation for migrations to run.
    /// For example -
    /// A join in a migration between a table GeneratedDocumentMetadata with column collation "Latin1_General_100_CS_AS_KS" on the column GeneratedDocumentMetadata.DocumentHash  
    /// and the table DocumentHash with collation "SQL_Latin1_General_CP1_CI_AS" will fail.
    /// </summary>
    public class ConsistentCollationDatabaseUpgradePreCondition : IDatabaseUpgradePreCondition
    {
        private readonly ILogger logger;
        private readonly IRawSqlQueryExecutor queryExecutor;
        /// <summary>
        /// Read once in the constructor, so every check made by this instance targets the same
        /// database.
        /// </summary>
        private readonly string connectionString;

        /// <summary>
        /// Shared prefix of both mismatch messages, built once when the type is initialised.
        /// </summary>
        internal static readonly string MismatchedCollationMessage = $"One or more columns in the database are not using the default collation (see {OctoLink.Create(OctoLink.SupportedLinkTypes.ChangingDatabaseCollation)}).";
        internal static readonly string OkMessage = $"All columns use the default collation.";

        public ConsistentCollationDatabaseUpgradePreCondition(
            ILogger logger,
            IRawSqlQueryExecutor queryExecutor,
            ISqlConnectionStringProvider sqlConnectionStringProvider)
        {
            this.logger = logger;
            this.queryExecutor = queryExecutor;
            this.connectionString = sqlConnectionStringProvider.GetConnectionString();
        }

        public bool TryEnsurePreConditionIsSatisfied(bool isUpgradeRequired, out string message)
        {
            var databaseName = GetDatabaseNameFromConnectionString(connectionString);
            logger.Verbose("Checking that all columns use the same collation as the database {Database}", databaseName);

            var inconsistentColumns = new List<string>();

            // The name is passed as a parameter rather than spliced into the SQL. A name that
            // matches no database row yields no collation, which the blank check below treats as a
            // failure.
            var databaseCollation = queryExecutor.ExecuteScalar<string>("SELECT collation_name FROM sys.databases WHERE name = @databaseName", new Dictionary<string, object>()
            {
                { "databaseName", databaseName }
            });
            
            logger.Verbose("Database collation for {Database} = {DatabaseCollation}", databaseName, databaseCollation);

            if (string.IsNullOrWhiteSpace(databaseCollation))
            {
                message =
                    "We were not able to determine the database collation which should never happen and we are stopping the upgrade. Please contact support@vendor.example to resolve this issue.";
                return false;
            }

            // Lists columns of user tables (is_ms_shipped = 0) whose collation differs from the
            // database's. Columns with a NULL collation, such as numeric ones, drop out because
            // "<>" is not true when compared with NULL. DistributedCache.Id is exempted by name.
            const string query = @"SELECT t.Name 'Table Name', c.name 'Column Name', ty.name 'Type Name', c.collation_name
FROM sys.columns c INNER JOIN sys.tables t ON c.object_id = t.object_id INNER JOIN sys.types ty ON c.system_type_id = ty.system_type_id
WHERE t.is_ms_shipped = 0 AND c.collation_name <> @databaseCollation
AND NOT (t.Name = 'DistributedCache' AND c.name = 'Id')";

            queryExecutor.ExecuteReader(query,
                (IDataReader dataReader) =>
                {
                    // The callback drains every row while the reader is open. Each row becomes one
                    // descriptive line, with the four columns read by position in SELECT order.
                    while (dataReader.Read())
                    {
                        inconsistentColumns.Add(
                            $"Table: {dataReader.GetString(0)}; Column: {dataReader.GetString(1)}; Type: {dataReader.GetString(2)}; Collation: {dataReader.GetString(3)};");
                    }
                },
                new Dictionary<string, object>()
                {
                    { "databaseCollation", databaseCollation }
                }
            );

            // An empty list means no mismatches, so control falls through to the OK message.
            if (inconsistentColumns.Any())
            {
                // Up to five mismatches are listed one per line. From six on, only the count is
                // given: twelve mismatches produce "... 12 columns are using a non-default
                // collation."
                message = inconsistentColumns.Count <= 5
                    ? $"{MismatchedCollationMessage} The following columns use non-default collation:{Environment.NewLine}{inconsistentColumns.NewLineSeparate()}"
                    : $"{MismatchedCollationMessage} {inconsistentColumns.Count} columns are using a non-default collation.";
                return false;
            }

            message = OkMessage;
            return true;
        }

        /// <summary>
        /// SqlConnectionStringBuilder parses the whole string and throws on a malformed one.
        /// InitialCatalog holds its Database or Initial Catalog value.
        /// </summary>
        static string GetDatabaseNameFromConnectionString(string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            return builder.InitialCatalog;
        }
    }
}
