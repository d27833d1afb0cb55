// Stand-in for the Halibut remote-call library (outside code that no registry here serves): written from this program's calls.
// The connection logs: each end point (or named part) has an in-memory log of its recent events, which the
// program reads back for its communication-log screens; extra writers can see every event as it is written.
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using Halibut.Exceptions;

namespace Halibut.Diagnostics
{
    public enum EventType
    {
        Error,
        ErrorInComms,
        ErrorInInitialization,
        SecureClientConnectionFailed
    }

    /// <summary>One event of a connection log.</summary>
    public class LogEvent
    {
        public LogEvent(EventType type, string message, Exception error, params object[] args)
        {
            Type = type;
            Message = message;
            Error = error;
            Time = DateTimeOffset.UtcNow;
            FormattedMessage = args == null || args.Length == 0 ? message : string.Format(message, args);
        }

        public EventType Type { get; }
        public string Message { get; }
        public string FormattedMessage { get; }
        public Exception Error { get; }
        public DateTimeOffset Time { get; }
    }

    public interface ILog
    {
        void Write(EventType type, string message, params object[] args);
        void WriteException(EventType type, string message, Exception ex, params object[] args);
        IList<LogEvent> GetLogs();
        ILog ForContext<T>();
    }

    /// <summary>The logs of end points (by base address) and of named parts of the runtime.</summary>
    public interface ILogFactory
    {
        ILog ForEndpoint(Uri endpoint);
        ILog ForPrefix(string prefix);
    }

    public static class InMemoryConnectionLogLimits
    {
        /// <summary>How many of its newest events a connection log keeps.</summary>
        public const int MaxLogEventsStored = 100;
    }

    public enum HalibutNetworkExceptionType
    {
        IsNetworkError,
        UnknownError,
        NotANetworkError
    }

    public static class ExceptionNetworkErrorExtensions
    {
        /// <summary>
        /// Whether a failed call failed on the way (a socket, stream, TLS or time-out fault anywhere in the
        /// chain), in the remote service itself, or for a reason that cannot be told.
        /// </summary>
        public static HalibutNetworkExceptionType IsNetworkError(this Exception exception)
        {
            if (exception is ServiceInvocationHalibutClientException)
                return HalibutNetworkExceptionType.NotANetworkError;
            for (var e = exception; e != null; e = e.InnerException)
                if (e is SocketException or IOException or TimeoutException or AuthenticationException or System.Net.Http.HttpRequestException)
                    return HalibutNetworkExceptionType.IsNetworkError;
            return exception is HalibutClientException ? HalibutNetworkExceptionType.UnknownError : HalibutNetworkExceptionType.NotANetworkError;
        }
    }
}

namespace Halibut.Diagnostics.LogWriters
{
    /// <summary>Sees each event written to a connection log.</summary>
    public interface ILogWriter
    {
        void Write(EventType type, string message, params object[] args);
        void WriteException(EventType type, string message, Exception ex, params object[] args);
    }
}

namespace Halibut.Diagnostics.LogCreators
{
    /// <summary>Makes a new log for a name (an end point's base address or a prefix).</summary>
    public interface ILogCreator
    {
        ILog CreateNewForPrefix(string prefix);
    }

    /// <summary>Logs that keep their newest <see cref="InMemoryConnectionLogLimits.MaxLogEventsStored"/> events in memory.</summary>
    public class InMemoryConnectionLogCreator : ILogCreator
    {
        public ILog CreateNewForPrefix(string prefix) => new InMemoryConnectionLog();

        class InMemoryConnectionLog : ILog
        {
            readonly ConcurrentQueue<LogEvent> events = new();

            public void Write(EventType type, string message, params object[] args) => Add(new LogEvent(type, message, null, args));

            public void WriteException(EventType type, string message, Exception ex, params object[] args) => Add(new LogEvent(type, message, ex, args));

            void Add(LogEvent logEvent)
            {
                events.Enqueue(logEvent);
                while (events.Count > InMemoryConnectionLogLimits.MaxLogEventsStored && events.TryDequeue(out _))
                {
                }
            }

            /// <summary>Newest first.</summary>
            public IList<LogEvent> GetLogs() => events.ToArray().Reverse().ToList();

            public ILog ForContext<T>() => this;
        }
    }

    /// <summary>Logs that write to the inner creator's log and to the writers given for their name.</summary>
    public class AggregateLogWriterLogCreator : ILogCreator
    {
        readonly ILogCreator inner;
        readonly Func<string, ILog[]> writersFor;

        public AggregateLogWriterLogCreator(ILogCreator inner, Func<string, ILog[]> writersFor)
        {
            this.inner = inner;
            this.writersFor = writersFor;
        }

        public ILog CreateNewForPrefix(string prefix) => new AggregateLog(inner.CreateNewForPrefix(prefix), writersFor(prefix) ?? Array.Empty<ILog>());

        class AggregateLog : ILog
        {
            readonly ILog stored;
            readonly ILog[] writers;

            public AggregateLog(ILog stored, ILog[] writers)
            {
                this.stored = stored;
                this.writers = writers;
            }

            public void Write(EventType type, string message, params object[] args)
            {
                stored.Write(type, message, args);
                foreach (var writer in writers) writer.Write(type, message, args);
            }

            public void WriteException(EventType type, string message, Exception ex, params object[] args)
            {
                stored.WriteException(type, message, ex, args);
                foreach (var writer in writers) writer.WriteException(type, message, ex, args);
            }

            public IList<LogEvent> GetLogs() => stored.GetLogs();

            public ILog ForContext<T>() => this;
        }
    }

    public static class LogCreatorExtensions
    {
        /// <summary>A log factory that makes each name's log once and hands out the same one after.</summary>
        public static ILogFactory ToCachingLogFactory(this ILogCreator creator) => new CachingLogFactory(creator);

        class CachingLogFactory : ILogFactory
        {
            readonly ILogCreator creator;
            readonly ConcurrentDictionary<string, ILog> logs = new(StringComparer.OrdinalIgnoreCase);

            public CachingLogFactory(ILogCreator creator) => this.creator = creator;

            /// <summary>An end point's log is found by its base address, so "https://Host:1/" and "https://host:1" share one.</summary>
            public ILog ForEndpoint(Uri endpoint) => ForPrefix(ServiceEndPoint.NormalizeBaseUri(endpoint).ToString());

            public ILog ForPrefix(string prefix) => logs.GetOrAdd(prefix ?? "", creator.CreateNewForPrefix);
        }
    }
}

namespace Halibut.Exceptions
{
    /// <summary>The remote service was reached and failed while it ran the call (not a communication fault).</summary>
    public class ServiceInvocationHalibutClientException : HalibutClientException
    {
        public ServiceInvocationHalibutClientException(string message) : base(message)
        {
        }

        public ServiceInvocationHalibutClientException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
