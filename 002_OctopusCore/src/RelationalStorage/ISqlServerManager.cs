using System;
using System.Collections.Generic;
using System.Data;

namespace Octopus.Core.RelationalStorage
{
    /// <summary>
    /// Sync-only SQL runner with the same method shapes as the sync members of
    /// IRawSqlQueryExecutor. It has no async overloads and no cancellation token, so calls from
    /// async code block a thread until the command finishes or times out.
    /// </summary>
    public interface ISqlServerManager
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
        /// The connection string to call the command with.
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
        /// The connection string to call the command with.
        /// </param>
        /// <param name="commandTimeout">
        /// An optional timeout override for the SQL command.
        /// </param>
        void ExecuteReader(string commandText,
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
        /// The connection string to call the command with.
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
    }
}
