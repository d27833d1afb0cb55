/*
 * Opens SQL connections and begins transactions under Polly policies that retry transient failures
 * four times with exponential backoff, logging each retry. RetryPolicyBuilder decides what counts
 * as transient. That covers TimeoutException, any SqlException that ShouldRetryOn accepts, and
 * InvalidOperationException when it either wraps such a SqlException or reports that no pooled
 * connection could be obtained in time. ShouldRetryOn is public, so other callers can reuse the
 * same test.
 */
using System;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using Octopus.Core.Util;
using Polly;
using Serilog;

namespace Octopus.Core.Persistence
{
    public static class SqlConnectionExtensionMethods
    {
        /// <summary>
        /// SQL Server caps transaction names at 32 characters.
        /// </summary>
        const int MaxSqlTransactionNameLength = 32;

        public static void OpenWithRetry(this SqlConnection connection, ILogger logger)
        {
            // Four retries after the first try means at most five attempts to open.
            RetryPolicyBuilder(logger).WaitAndRetry(4,
                    RetryPolicyHelpers.DefaultExponentialBackoffDelay,
                    RetryPolicyHelpers.LogRetry(logger, "Open Database Connection"))
                .Execute(connection.Open);
        }

        public static async System.Threading.Tasks.Task OpenWithRetryAsync(this SqlConnection connection, ILogger logger, System.Threading.CancellationToken cancellationToken)
        {
            await RetryPolicyBuilder(logger).WaitAndRetryAsync(4,
                    RetryPolicyHelpers.DefaultExponentialBackoffDelay,
                    RetryPolicyHelpers.LogRetry(logger, "Open Database Connection"))
                .ExecuteAsync(connection.OpenAsync, cancellationToken);
        }

        public static SqlTransaction BeginTransactionWithRetry(this SqlConnection connection, IsolationLevel isolationLevel, string name, ILogger logger)
        {
            return RetryPolicyBuilder(logger).WaitAndRetry(4,
                RetryPolicyHelpers.DefaultExponentialBackoffDelay,
                RetryPolicyHelpers.LogRetry(logger, "Beginning Database Transaction"))
                .Execute(() => connection.BeginTransaction(isolationLevel, name[..Math.Min(name.Length, MaxSqlTransactionNameLength)]));
        }

        static PolicyBuilder RetryPolicyBuilder(ILogger logger)
        {
            // https://github.com/dotnet/efcore/issues/23101
            return Policy.Handle<TimeoutException>().Or<InvalidOperationException>(ex => (ex.InnerException as SqlException) is {} sqlException
                                                                                             ? IsTransientSqlException(sqlException, logger) // To handle EF Core 3, and keep behavior the same.
                                                                                             : ex.Message.Contains("The timeout period elapsed prior to obtaining a connection from the pool."))
                .Or<SqlException>(ex => IsTransientSqlException(ex, logger));
        }

        static bool IsTransientSqlException(SqlException exception, ILogger logger)
        {
            return ShouldRetryOn(exception, logger);
        }

        public static bool ShouldRetryOn(Exception ex, ILogger logger)
        {
            // A bare InvalidOperationException is retried only for the pool-timeout message.
            if (ex is InvalidOperationException)
            {
                return ex.Message.Contains("The timeout period elapsed prior to obtaining a connection from the pool.");
            }

            if (ex is SqlException sqlException)
            {
                // A recognised throttling condition is always retried, and its mode and the
                // condition itself are stored in the exception's Data so later handlers can read
                // them.
                var throttlingCondition = ThrottlingCondition.FromException(sqlException);
                if (!throttlingCondition.IsUnknown)
                {
                    sqlException.Data["ThrottlingMode"] = throttlingCondition.ThrottlingMode.ToString();
                    sqlException.Data["ThrottlingCondition"] = throttlingCondition;
                    return true;
                }

                // Broken-connection errors are only logged here; whether to retry is still left to
                // EF Core's SqlServerTransientExceptionDetector below.
                var errors = sqlException.Errors.OfType<SqlError>().Where(e => e.Message.Contains("requires an open and available Connection") || e.Message.Contains("broken and recovery is not possible")).ToList();
                if (errors.Any())
                {
                    logger.Information("Connection error detected. SQL Error code(s) {ErrorCodes}", string.Join(", ", errors.Select(e => e.Number)));
                }

                return Microsoft.EntityFrameworkCore.SqlServer.Storage.Internal.SqlServerTransientExceptionDetector.ShouldRetryOn(sqlException);
            }

            return false;
        }
    }
}
