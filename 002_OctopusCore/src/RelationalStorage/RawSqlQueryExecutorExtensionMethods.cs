/*
 * Adds schema checks on top of ExecuteScalar<int>. Each runs a T-SQL IF that selects 1 when
 * OBJECT_ID or COL_LENGTH returns non-null and 0 otherwise, so a missing table or column yields
 * false instead of an error.
 */
using System.Collections.Generic;

namespace Octopus.Core.RelationalStorage
{
    public static class RawSqlQueryExecutorExtensionMethods
    {
        public static bool TableExists(this IRawSqlQueryExecutor queryExecutor, string tableName)
        {
            return 1 == queryExecutor.ExecuteScalar<int>("IF OBJECT_ID(@tableName) IS NOT NULL SELECT 1 AS result ELSE SELECT 0 AS result",
                new Dictionary<string, object> {{"tableName", tableName}});
        }
        public static bool ColumnExists(this IRawSqlQueryExecutor queryExecutor, string tableName, string columnName)
        {
            return 1 == queryExecutor.ExecuteScalar<int>("IF COL_LENGTH(@tableName,@columnName) IS NOT NULL SELECT 1 AS result ELSE SELECT 0 AS result",
                new Dictionary<string, object> {{"tableName", tableName}, { "columnName", columnName }});
        }
    }
}
