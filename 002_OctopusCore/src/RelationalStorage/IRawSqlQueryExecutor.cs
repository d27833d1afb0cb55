using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.RelationalStorage
{
    /// <summary>
    /// Runs SQL text directly. Every method takes the same parameter dictionary, connection string
    /// override and timeout override. Parameter values may be null.
    /// </summary>
    public interface IRawSqlQueryExecutor
    {
        /// <summary>
        /// Execute a non-query SQL command and return the number of rows affected.
        /// </summary>
        /// <param name="commandText">
        /// The SQL command text. Can include the ?param syntax.
        /// </param>
        /// <param name="commandParameters">
        /// An optional dictionary of command parameters for the SQL command.
        /// </param>
        /// <param name="connectionString">
        /// An optional connection string to use to call the SQL database.
        /// If not provided the connection string will be the primary database connection string.
        /// </param>
        /// <param name="commandTimeout">
        /// An optional timeout override for the SQL command.
        /// </param>
        /// <returns>
        /// The number of rows affected.
        /// </returns>
        public int ExecuteNonQuery(string commandText,
            IDictionary<string, object?>? commandParameters = null,
            string? connectionString = null,
            TimeSpan? commandTimeout = null);

        /// <summary>
        /// Async form of ExecuteNonQuery. The cancellation token sits before the optional arguments
        /// because C# requires optional parameters to come last.
        /// </summary>
        public Task<int> ExecuteNonQueryAsync(string commandText,
            CancellationToken cancellationToken,
            IDictionary<string, object?>? commandParameters = null,
            string? connectionString = null,
            TimeSpan? commandTimeout = null);

        /// <summary>
        /// Execute a SQL query command and return the results from a data reader.
        /// </summary>
        /// <param name="commandText">
        /// The SQL command text. Can include the ?param syntax.
        /// </param>
        /// <param name="readerAction">
        /// A delegate to run on each row of the results.
        /// </param>
        /// <param name="commandParameters">
        /// An optional dictionary of command parameters for the SQL command.
        /// </param>
        /// <param name="connectionString">
        /// An optional connection string to use to call the SQL database.
        /// If not provided the connection string will be the primary database connection string.
        /// </param>
        /// <param name="commandTimeout">
        /// An optional timeout override for the SQL command.
        /// </param>
        void ExecuteReader(string commandText,
            Action<IDataReader> readerAction,
            IDictionary<string, object?>? commandParameters = null, string? connectionString = null,
            TimeSpan? commandTimeout = null);

        /// <summary>
        /// Async form of ExecuteReader. readerAction is still a synchronous delegate and runs once
        /// per row, so it must not block on async work.
        /// </summary>
        Task ExecuteReaderAsync(string commandText, CancellationToken cancellationToken,
            Action<IDataReader> readerAction,
            IDictionary<string, object?>? commandParameters = null, string? connectionString = null,
            TimeSpan? commandTimeout = null);

        /// <summary>
        /// Execute a scalar SQL query command and return the results.
        /// </summary>
        /// <param name="commandText">
        /// The SQL command text. Can include the ?param syntax.
        /// </param>
        /// <param name="commandParameters">
        /// An optional dictionary of command parameters for the SQL command.
        /// </param>
        /// <param name="connectionString">
        /// An optional connection string to use to call the SQL database.
        /// If not provided the connection string will be the primary database connection string.
        /// </param>
        /// <param name="commandTimeout">
        /// An optional timeout override for the SQL command.
        /// </param>
        /// <typeparam name="T">
        /// The return type to convert the result to.
        /// </typeparam>
        /// <returns>
        /// The results of the SQL query as the return type.
        /// </returns>
        public T ExecuteScalar<T>(string commandText,
            IDictionary<string, object?>? commandParameters = null, string? connectionString = null,
            TimeSpan? commandTimeout = null);

        /// <summary>
        /// Async form of ExecuteScalar, with the same ?param syntax, parameter dictionary and
        /// connection string fallback as the sync methods.
        /// </summary>
        public Task<T> ExecuteScalarAsync<T>(string commandText, CancellationToken cancellationToken,
            IDictionary<string, object?>? commandParameters = null, string? connectionString = null,
            TimeSpan? commandTimeout = null);
    }
}
