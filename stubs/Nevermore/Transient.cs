// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Nevermore.Transient
{
    /// <summary>Tells which exceptions are worth another try.</summary>
    public interface ITransientErrorDetectionStrategy
    {
        bool IsTransient(Exception ex);
    }

    /// <summary>How long to wait before each retry: doubling from a minimum up to a maximum.</summary>
    public class RetryStrategy
    {
        public RetryStrategy(int retryCount, TimeSpan minBackoff, TimeSpan maxBackoff, TimeSpan deltaBackoff)
        {
            RetryCount = retryCount;
            MinBackoff = minBackoff;
            MaxBackoff = maxBackoff;
            DeltaBackoff = deltaBackoff;
        }

        public int RetryCount { get; }
        public TimeSpan MinBackoff { get; }
        public TimeSpan MaxBackoff { get; }
        public TimeSpan DeltaBackoff { get; }

        public bool ShouldRetry(int retryCount, out TimeSpan delay)
        {
            if (retryCount > RetryCount)
            {
                delay = TimeSpan.Zero;
                return false;
            }

            var jitter = 0.8 + Random.Shared.NextDouble() * 0.4;
            var backoff = MinBackoff.TotalMilliseconds + (Math.Pow(2, retryCount - 1) - 1) * DeltaBackoff.TotalMilliseconds * jitter;
            delay = TimeSpan.FromMilliseconds(Math.Min(backoff, MaxBackoff.TotalMilliseconds));
            return true;
        }
    }

    public class RetryingEventArgs : EventArgs
    {
        public RetryingEventArgs(int currentRetryCount, TimeSpan delay, Exception lastException)
        {
            CurrentRetryCount = currentRetryCount;
            Delay = delay;
            LastException = lastException;
        }

        public int CurrentRetryCount { get; }
        public TimeSpan Delay { get; }
        public Exception LastException { get; }
    }

    /// <summary>Runs an action again after a transient fault, waiting as the retry strategy says.</summary>
    public class RetryPolicy
    {
        public static readonly RetryPolicy NoRetry = new(new NeverTransient(), new RetryStrategy(0, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero));

        readonly ITransientErrorDetectionStrategy errorDetectionStrategy;
        readonly RetryStrategy retryStrategy;

        public RetryPolicy(ITransientErrorDetectionStrategy errorDetectionStrategy, RetryStrategy retryStrategy)
        {
            this.errorDetectionStrategy = errorDetectionStrategy;
            this.retryStrategy = retryStrategy;
        }

        public event EventHandler<RetryingEventArgs> Retrying;

        /// <summary>Retries SQL Server's transient faults (deadlock victim, timeouts, failover, throttling).</summary>
        public static RetryPolicy DefaultSqlRetryPolicy() => new(new SqlServerTransientErrorDetectionStrategy(), TransientFaultHandling.DefaultExponentialBackoff);

        public void ExecuteAction(Action action) => ExecuteAction(() =>
        {
            action();
            return true;
        });

        public TResult ExecuteAction<TResult>(Func<TResult> func)
        {
            var retryCount = 0;
            while (true)
            {
                try
                {
                    return func();
                }
                catch (Exception ex) when (errorDetectionStrategy.IsTransient(ex) && retryStrategy.ShouldRetry(++retryCount, out var delay))
                {
                    Retrying?.Invoke(this, new RetryingEventArgs(retryCount, delay, ex));
                    if (delay > TimeSpan.Zero) Thread.Sleep(delay);
                }
            }
        }

        class NeverTransient : ITransientErrorDetectionStrategy
        {
            public bool IsTransient(Exception ex) => false;
        }
    }

    public class SqlServerTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        // deadlock victim, lock timeout, timeout, connection broken, Azure SQL failover and throttling
        static readonly HashSet<int> TransientNumbers = new() { 1205, 1222, -2, 53, 64, 233, 10053, 10054, 10060, 10928, 10929, 40143, 40197, 40501, 40613, 49918, 49919, 49920, 4060, 4221 };

        public bool IsTransient(Exception ex) => ex switch
        {
            SqlException sql => sql.Errors.Cast<SqlError>().Any(e => TransientNumbers.Contains(e.Number)),
            TimeoutException => true,
            _ => ex.InnerException != null && IsTransient(ex.InnerException)
        };
    }

    /// <summary>Opening connections and running commands with the default SQL retry policy.</summary>
    public static class SqlCommandRetryExtensions
    {
        public static void OpenWithRetry(this DbConnection connection)
            => RetryPolicy.DefaultSqlRetryPolicy().ExecuteAction(() =>
            {
                if (connection.State != ConnectionState.Open) connection.Open();
            });

        public static int ExecuteNonQueryWithRetry(this IDbCommand command)
            => RetryPolicy.DefaultSqlRetryPolicy().ExecuteAction(command.ExecuteNonQuery);

        public static object ExecuteScalarWithRetry(this IDbCommand command)
            => RetryPolicy.DefaultSqlRetryPolicy().ExecuteAction(command.ExecuteScalar);

        public static IDataReader ExecuteReaderWithRetry(this IDbCommand command)
            => RetryPolicy.DefaultSqlRetryPolicy().ExecuteAction(command.ExecuteReader);
    }
}

namespace Nevermore
{
    /// <summary>The retry settings shared by the store.</summary>
    public static class TransientFaultHandling
    {
        public static Transient.RetryStrategy DefaultExponentialBackoff { get; private set; } = CreateDefault();

        /// <summary>Sets the shared retry settings up again (a program calls it once at start).</summary>
        public static void InitializeRetryManager() => DefaultExponentialBackoff = CreateDefault();

        static Transient.RetryStrategy CreateDefault() => new(10, TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(1));
    }
}
