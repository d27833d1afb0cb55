/*
 * Extension methods on an EF Core DatabaseFacade that run raw SQL, either through EF's own
 * SqlQuery mapping or as ADO.NET commands on the context's connection. Every command-based method
 * builds its command through CreateDbCommand. That method rewrites the SQL with
 * CommandParameterValues.PreprocessSql, enlists the context's current transaction and attaches the
 * parameters. Scalar results map null and DBNull to default. The callback reader overloads layer
 * on the plain ExecuteReader and dispose the reader once the callback returns.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Octopus.Core.Extensions;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database;

public static class DatabaseFacadeExtensionMethods
{
    /// <summary>
    /// With null args the query runs unchanged and without parameters. Otherwise the SQL is first
    /// rewritten by args.PreprocessSql and then run with the parameters taken from args.
    /// </summary>
    public static IQueryable<TResult> SqlQueryRaw<TResult>(this DatabaseFacade database, string query, CommandParameterValues args)
    {
        return args == null
            ? database.SqlQueryRaw<TResult>(query)
            : database.SqlQueryRaw<TResult>(args.PreprocessSql(query), args.ToSqlParameterCollection().ToArray());
    }

    /// <summary>
    /// The EnumeratorCancellation attribute lets a token supplied through WithCancellation reach
    /// AsAsyncEnumerable alongside the one passed here, and rows are yielded one at a time as EF
    /// materializes them.
    /// </summary>
    public static async IAsyncEnumerable<TRecord> SqlQueryAsync<TRecord>(this DatabaseFacade database, FormattableString sql, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var record in database.SqlQuery<TRecord>(sql).AsAsyncEnumerable(cancellationToken))
        {
            yield return record;
        }
    }

    /// <summary>
    /// This goes through the SqlQueryRaw overload above, so when args is left null the SQL is sent
    /// exactly as given.
    /// </summary>
    public static async IAsyncEnumerable<TRecord> SqlQueryRawAsync<TRecord>(this DatabaseFacade database, string sql, [EnumeratorCancellation] CancellationToken cancellationToken, CommandParameterValues args = null)
    {
        await foreach (var record in database.SqlQueryRaw<TRecord>(sql, args).AsAsyncEnumerable(cancellationToken))
        {
            yield return record;
        }
    }

    [Obsolete("This method does sync-over-async; use ExecuteNonQueryAsync instead")]
    public static int ExecuteNonQuery(this DatabaseFacade database,
        string query,
        CommandParameterValues args = null,
        TimeSpan? commandTimeout = null)
    {
        using var command = database.CreateDbCommand(query, args, commandTimeout);
        return command.ExecuteNonQuery();
    }

    public static async Task<int> ExecuteNonQueryAsync(this DatabaseFacade database,
        string query,
        CancellationToken cancellationToken,
        CommandParameterValues args = null,
        TimeSpan? commandTimeout = null)
    {
        await using var command = database.CreateDbCommand(query, args, commandTimeout);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public static TResult ExecuteScalar<TResult>(this DatabaseFacade database, string query, CommandParameterValues args = null, TimeSpan? commandTimeout = null)
    {
        using var command = database.CreateDbCommand(query, args, commandTimeout);
        var result = command.ExecuteScalar();
        // A null or DBNull result maps to default(TResult). Any other value is cast directly, so its
        // runtime type must match TResult exactly, with no numeric conversion.
        return result != null && result != DBNull.Value ? (TResult)result : default;
    }

    public static async Task<TResult> ExecuteScalarAsync<TResult>(this DatabaseFacade database,
        string query,
        CancellationToken cancellationToken,
        CommandParameterValues args = null,
        TimeSpan? commandTimeout = null)
    {
        await using var command = database.CreateDbCommand(query, args, commandTimeout);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // This uses the same null and DBNull mapping and exact-type cast as the synchronous
        // ExecuteScalar.
        return result != null && result != DBNull.Value ? (TResult)result : default;
    }

    public static DbDataReader ExecuteReader(this DatabaseFacade database,
        string query,
        CommandParameterValues args = null,
        TimeSpan? commandTimeout = null)
    {
        using var command = database.CreateDbCommand(query, args, commandTimeout);
        return command.ExecuteReader();
    }

    /// <summary>
    /// The reader is disposed as soon as doRead returns, so the callback must finish all reading
    /// before it returns and must not keep the reader.
    /// </summary>
    public static void ExecuteReader(this DatabaseFacade database,
        string query,
        CommandParameterValues commandParameterValues,
        Action<IDataReader> doRead,
        TimeSpan? commandTimeout = null)
    {
        using var reader = database.ExecuteReader(query, commandParameterValues, commandTimeout);
        doRead(reader);
    }

    public static void ExecuteReader(this DatabaseFacade database,
        string query,
        Action<IDataReader> doRead)
    {
        // Passing null parameter values means the query skips preprocessing and runs with no
        // parameters.
        database.ExecuteReader(query, null, doRead);
    }

    public static async Task<DbDataReader> ExecuteReaderAsync(this DatabaseFacade database,
        string query,
        CancellationToken cancellationToken,
        CommandParameterValues args = null,
        TimeSpan? commandTimeout = null)
    {
        await using var command = database.CreateDbCommand(query, args, commandTimeout);
        return await command.ExecuteReaderAsync(cancellationToken);
    }

    /// <summary>
    /// All command-based methods share this helper, so any change to SQL rewriting, transaction or
    /// timeout handling here affects every one of them.
    /// </summary>
    static DbCommand CreateDbCommand(this DatabaseFacade database, string query, CommandParameterValues args = null, TimeSpan? commandTimeout = null)
    {
        var command = database.GetDbConnection().CreateCommand();
        command.CommandText = args?.PreprocessSql(query) ?? query;

        // Setting the command's transaction to the context's current one keeps this command inside
        // it. When no transaction is active, the property is set to null.
        command.Transaction = database.CurrentTransaction?.GetDbTransaction();
        if (commandTimeout.HasValue)
            command.CommandTimeout = (int)commandTimeout.Value.TotalSeconds;
        if (args != null)
        {
            // Parameters are added in the order the collection yields them.
            foreach (var sqlParameter in args.ToSqlParameterCollection())
                command.Parameters.Add(sqlParameter);
        }

        return command;
    }
}
