/*
 * Runs raw SQL against SQL Server, with each call opening its own SqlConnection from the given
 * connection string or the default one and disposing it before returning (for Stream, when
 * enumeration ends). Every public entry point follows the same order: open, run SET TRANSACTION
 * ISOLATION LEVEL READ COMMITTED on that connection, build the command with a timeout, bind the
 * parameters, then execute. The sync and async variants mirror each other, and the async ones pass
 * the cancellation token to the open, the isolation step and the execution.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Octopus.Core.RelationalStorage
{
    public class RawSqlQueryExecutor : IRawSqlQueryExecutor
    {
        /// <summary>
        /// Applied whenever a caller passes no timeout, and the only timeout the record-callback
        /// ExecuteReader overload uses, since it forwards none.
        /// </summary>
        public static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(60);

        public RawSqlQueryExecutor(string defaultConnectionString)
        {
            DefaultConnectionString = defaultConnectionString;
        }

        public string DefaultConnectionString { get; }


        public int ExecuteNonQuery(string commandText,
            IDictionary<string, object>? commandParameters = null,
            string? connectionString = null,
            TimeSpan? commandTimeout = null)
        {
            using var connection = new SqlConnection(connectionString ?? DefaultConnectionString);
            connection.Open();
            // The isolation statement must run after Open and before the main command, because a
            // session-level SET only affects statements that follow it on the same connection.
            SetReadCommittedIsolationLevel(connection, commandTimeout);
            using var command = new SqlCommand(commandText, connection);
            // The timeout is truncated to whole seconds: 90.7 s becomes 90, and anything under one
            // second becomes 0, which SqlCommand treats as no time limit.
            command.CommandTimeout = (int)(commandTimeout ?? DefaultCommandTimeout).TotalSeconds;
            if (commandParameters != null)
            {
                foreach (var kvp in commandParameters)
                {
                    // AddWithValue infers each parameter's SQL type from the value's runtime type,
                    // and the dictionary key is the parameter name referenced in commandText.
                    command.Parameters.AddWithValue(kvp.Key, kvp.Value);
                }
            }
            return command.ExecuteNonQuery();
        }

        public async Task<int> ExecuteNonQueryAsync(string commandText,
            CancellationToken cancellationToken,
            IDictionary<string, object>? commandParameters = null,
            string? connectionString = null,
            TimeSpan? commandTimeout = null)
        {
            await using var connection = new SqlConnection(connectionString ?? DefaultConnectionString);
            await connection.OpenAsync(cancellationToken);
            await SetReadCommittedIsolationLevelAsync(connection, commandTimeout, cancellationToken);
            await using var command = new SqlCommand(commandText, connection);
            command.CommandTimeout = (int)(commandTimeout ?? DefaultCommandTimeout).TotalSeconds;
            if (commandParameters != null)
            {
                foreach (var kvp in commandParameters)
                {
                    command.Parameters.AddWithValue(kvp.Key, kvp.Value);
                }
            }
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }

        public void ExecuteReader(string commandText, Action<IDataReader> readerAction,
            IDictionary<string, object>? commandParameters = null,
            string? connectionString = null,
            TimeSpan? commandTimeout = null)
        {
            using var connection = new SqlConnection(connectionString ?? DefaultConnectionString);
            connection.Open();
            SetReadCommittedIsolationLevel(connection, commandTimeout);
            using var command = new SqlCommand(commandText, connection);
            command.CommandTimeout = (int)(commandTimeout ?? DefaultCommandTimeout).TotalSeconds;
            if (commandParameters != null)
            {
                foreach (var kvp in commandParameters)
                {
                    command.Parameters.AddWithValue(kvp.Key, kvp.Value);
                }
            }
            using var reader = command.ExecuteReader();
            // The reader is disposed as soon as readerAction returns, so the callback must consume
            // every row it needs before returning and must not keep the reader.
            readerAction(reader);
        }

        public async Task ExecuteReaderAsync(string commandText, CancellationToken cancellationToken,
            Action<IDataReader> readerAction,
            IDictionary<string, object>? commandParameters = null,
            string? connectionString = null,
            TimeSpan? commandTimeout = null)
        {
            await using var connection = new SqlConnection(connectionString ?? DefaultConnectionString);
            await connection.OpenAsync(cancellationToken);
            await SetReadCommittedIsolationLevelAsync(connection, commandTimeout, cancellationToken);
            await using var command = new SqlCommand(commandText, connection);
            command.CommandTimeout = (int)(commandTimeout ?? DefaultCommandTimeout).TotalSeconds;
            if (commandParameters != null)
            {
                foreach (var kvp in commandParameters)
                {
                    command.Parameters.AddWithValue(kvp.Key, kvp.Value);
                }
            }
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // readerAction is synchronous, so any reading it does blocks rather than awaits, and
            // the reader is disposed when it returns.
            readerAction(reader);
        }

        /// <summary>
        /// Calls recordAction once per row by looping on Read; the record passed in is the live
        /// reader, so its values are valid only during that call.
        /// </summary>
        public void ExecuteReader(string commandText, Action<IDataRecord> recordAction,
            IDictionary<string, object>? commandParameters = null,
            string? connectionString = null)
        {
            // No timeout is forwarded, so this overload always runs with DefaultCommandTimeout.
            ExecuteReader(commandText, reader =>
            {
                while (reader.Read())
                {
                    recordAction(reader);
                }
            }, commandParameters, connectionString);
        }

        /// <summary>
        /// An iterator: nothing runs until enumeration starts, and the connection, command and
        /// reader stay open until the last row is yielded or the enumerator is disposed. Breaking
        /// out of a foreach disposes the enumerator and closes the connection.
        /// </summary>
        public IEnumerable<T> Stream<T>(string commandText, Func<IDataRecord, T> convert,
            IDictionary<string, object>? commandParameters = null,
            string? connectionString = null,
            TimeSpan? commandTimeout = null)
        {
            using var connection = new SqlConnection(connectionString ?? DefaultConnectionString);
            connection.Open();
            SetReadCommittedIsolationLevel(connection, commandTimeout);
            using var command = new SqlCommand(commandText, connection);
            command.CommandTimeout = (int)(commandTimeout ?? DefaultCommandTimeout).TotalSeconds;
            if (commandParameters != null)
            {
                foreach (var kvp in commandParameters)
                {
                    command.Parameters.AddWithValue(kvp.Key, kvp.Value);
                }
            }
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Each item is converted from the current row before Read advances, so convert
                // must copy out whatever it needs.
                yield return convert(reader);
            }
        }
        
        [return: MaybeNull]
        public T ExecuteScalar<T>(string commandText,
            IDictionary<string, object>? commandParameters = null,
            string? connectionString = null,
            TimeSpan? commandTimeout = null)
        {
            using var connection = new SqlConnection(connectionString ?? DefaultConnectionString);
            connection.Open();
            SetReadCommittedIsolationLevel(connection, commandTimeout);
            using var command = new SqlCommand(commandText, connection);
            command.CommandTimeout = (int)(commandTimeout ?? DefaultCommandTimeout).TotalSeconds;
            if (commandParameters != null)
            {
                foreach (var kvp in commandParameters)
                {
                    command.Parameters.AddWithValue(kvp.Key, kvp.Value);
                }
            }
            var result = command.ExecuteScalar();
            // A SQL NULL in the first column of the first row comes back as DBNull.Value, not
            // null.
            if (result == DBNull.Value)
            {
                // default(T) is non-null only for non-nullable value types: for T = int the
                // default is 0, so the NULL throws, while for int? or string the default is null
                // and null is returned.
                if (default(T) != null)
                    throw new InvalidOperationException("Query resulted in a DBNull but the return type is not nullable");
                return default;
            }
#pragma warning disable CS8601 // Possible null reference assignment.
            // A direct cast unboxes, so for value types T must match the column's CLR type
            // exactly; a bigint column read as int throws InvalidCastException.
            return (T)result;
#pragma warning restore CS8601 // Possible null reference assignment.
        }

        public async Task<T?> ExecuteScalarAsync<T>(string commandText, CancellationToken cancellationToken, IDictionary<string, object>? commandParameters = null,
            string? connectionString = null,
            TimeSpan? commandTimeout = null)
        {
            await using var connection = new SqlConnection(connectionString ?? DefaultConnectionString);
            await connection.OpenAsync(cancellationToken);
            await SetReadCommittedIsolationLevelAsync(connection, commandTimeout, cancellationToken);
            await using var command = new SqlCommand(commandText, connection);
            command.CommandTimeout = (int)(commandTimeout ?? DefaultCommandTimeout).TotalSeconds;
            if (commandParameters != null)
            {
                foreach (var kvp in commandParameters)
                {
                    command.Parameters.AddWithValue(kvp.Key, kvp.Value);
                }
            }
            var result = await command.ExecuteScalarAsync(cancellationToken);
            // Same DBNull rule as ExecuteScalar: it throws for non-nullable value types and
            // returns null otherwise.
            if (result == DBNull.Value)
            {
                if (default(T) != null)
                    throw new InvalidOperationException("Query resulted in a DBNull but the return type is not nullable");
                return default;
            }
#pragma warning disable CS8603 // Possible null reference return.
            return (T)result;
#pragma warning restore CS8603 // Possible null reference return.
        }

        /// <summary>
        /// Uses the caller's timeout, so this extra round trip is bounded by the same limit as the
        /// main command.
        /// </summary>
        static void SetReadCommittedIsolationLevel(SqlConnection connection, TimeSpan? commandTimeout)
        {
            using var command = new SqlCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED", connection);
            command.CommandTimeout = (int) (commandTimeout ?? DefaultCommandTimeout).TotalSeconds;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Async twin of SetReadCommittedIsolationLevel; cancellation here stops the call before
        /// the main command is created.
        /// </summary>
        static async Task SetReadCommittedIsolationLevelAsync(SqlConnection connection, TimeSpan? commandTimeout,
            CancellationToken cancellationToken)
        {
            await using var isolationLevelCommand =
                new SqlCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED", connection);
            isolationLevelCommand.CommandTimeout = (int) (commandTimeout ?? DefaultCommandTimeout).TotalSeconds;
            await isolationLevelCommand.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
