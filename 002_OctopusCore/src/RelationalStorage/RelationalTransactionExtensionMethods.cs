/*
 * Lets callers read query results through a callback, with the reader disposed as soon as the
 * callback returns or throws.
 */
using System.Data;

namespace Octopus.Core.RelationalStorage;

public static class RelationalTransactionExtensionMethods
{
    public static void ExecuteReader(
        this IReadQueryExecutor queryExecutor,
        string query,
        CommandParameterValues? commandParameterValues,
        Action<IDataReader> doRead,
        TimeSpan? commandTimeout = null)
    {
        // The reader is disposed at method end, so doRead must not keep it.
        using var reader = queryExecutor.ExecuteReader(query, commandParameterValues, commandTimeout);
        doRead(reader);
    }

    public static void ExecuteReader(this IReadQueryExecutor queryExecutor, string query, Action<IDataReader> doRead)
    {
        // Runs with no parameter values and the default timeout.
        queryExecutor.ExecuteReader(query, null, doRead);
    }
}
