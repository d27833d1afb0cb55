/*
 * Adds existence checks for SQL Server tables and columns, each running a parameterised scalar
 * query that returns 1 or 0 and comparing the result with 1.
 */
using System.Collections.Generic;

namespace Octopus.Core.RelationalStorage
{
    public static class RawSqlQueryExecutorExtensions
    {
        public static bool TableExists(this IRawSqlQueryExecutor queryExecutor, string tableName)
        {
            // OBJECT_ID is given no object type, so any schema object with that name counts. The
            // name may be schema-qualified, such as "dbo.Event".
            return 1 == queryExecutor.ExecuteScalar<int>(
                "IF OBJECT_ID(@tableName) IS NOT NULL SELECT 1 AS result ELSE SELECT 0 AS result",
                new Dictionary<string, dynamic>() {{"tableName", tableName}});
        }

        public static bool ColumnExists(this IRawSqlQueryExecutor queryExecutor, string tableName, string columnName)
        {
            // COL_LENGTH returns NULL when either the table or the column is missing, so both
            // cases give false.
            return 1 == queryExecutor.ExecuteScalar<int>(
                "IF COL_LENGTH(@tableName,@columnName) IS NOT NULL SELECT 1 AS result ELSE SELECT 0 AS result",
                new Dictionary<string, dynamic>() {{"tableName", tableName}, {"columnName", columnName}});
        }
    }
}
