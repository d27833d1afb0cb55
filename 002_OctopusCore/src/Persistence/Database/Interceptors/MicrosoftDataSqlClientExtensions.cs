/*
 * Runs SQL inside an existing SqlTransaction and returns each result row as a dictionary from
 * column name to value. ReadRows yields the column names first and then each row's values;
 * RunQuery splits that sequence with a list pattern and pairs each value with the column name at
 * the same index.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Octopus.Core.Persistence.Database.Interceptors;

static class MicrosoftDataSqlClientExtensions
{
    public static async Task<Dictionary<string, object>[]> RunQuery(this SqlTransaction transaction, string sql, Dictionary<string, object>? commandParameters, CancellationToken cancellationToken)
    {
        await using var command = transaction.Connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Timeout is in seconds, so a query running longer than five seconds fails.
        command.CommandTimeout = 5;

        if (commandParameters != null)
            command.Parameters.AddRange(commandParameters.Select(kv =>
            {
                return new SqlParameter(kv.Key, kv.Value);
            }).ToArray());

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var result = reader.ReadRows().ToArray();

        // ReadRows always yields the names first as a string[], which matches here through array
        // covariance; a query with no rows returns an empty array.
        if (result is not [string[] columnNames, .. var rows])
            throw new InvalidOperationException("Expected column names followed by rows");

        // ToDictionary throws if two result columns share a name, for example two unaliased
        // columns with the same name.
        return rows
            .Select(row => row
                .Select((value, index) => new KeyValuePair<string, object>(columnNames[index], value))
                .ToDictionary())
            .ToArray();
    }

    static IEnumerable<object[]> ReadRows(this SqlDataReader reader)
    {
        // Column names come from the reader's schema table in result order, so index i of a row
        // matches name i.
        var columns = reader.GetSchemaTable()!.Rows.Cast<DataRow>().Select(row => row.Field<string>("ColumnName")!).ToArray();
        yield return columns;

        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            // GetValues fills the buffer, and the copy is what gets yielded; database nulls stay
            // as DBNull.Value.
            yield return row.ToArray();
        }
    }
}
