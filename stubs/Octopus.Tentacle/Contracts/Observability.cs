// Stand-in for the agent's contract library (outside code that no registry here serves): written from this program's calls.
// What the agent client reports about its work: each remote call (with every attempt of it, when retried)
// and each whole operation (an upload, a download, a script run), for the observer the caller passes in.
using System.Diagnostics;
using Octopus.Tentacle.Contracts.Logging;

namespace Octopus.Tentacle.Contracts.Observability
{
    /// <summary>One remote call: the service and the method.</summary>
    public class RpcCall
    {
        public RpcCall(string service, string name)
        {
            Service = service;
            Name = name;
        }

        public string Service { get; }
        public string Name { get; }

        public override string ToString() => $"{Service}.{Name}";
    }

    /// <summary>How one attempt (or one operation) went: how long it took and the error it ended in, if any.</summary>
    public class TimedOperation
    {
        public TimedOperation(DateTimeOffset start, TimeSpan duration, Exception? exception)
        {
            Start = start;
            Duration = duration;
            Exception = exception;
        }

        public DateTimeOffset Start { get; }
        public TimeSpan Duration { get; }
        public Exception? Exception { get; }
        public bool Succeeded => Exception == null;
    }

    /// <summary>A remote call with each of its attempts, in order.</summary>
    public class RpcCallMetrics
    {
        public RpcCallMetrics(RpcCall rpcCall, DateTimeOffset start, TimeSpan duration, IReadOnlyList<TimedOperation> attempts, Exception? exception)
        {
            RpcCall = rpcCall;
            Start = start;
            Duration = duration;
            Attempts = attempts;
            Exception = exception;
        }

        public RpcCall RpcCall { get; }
        public DateTimeOffset Start { get; }
        public TimeSpan Duration { get; }
        public IReadOnlyList<TimedOperation> Attempts { get; }
        public Exception? Exception { get; }
        public bool Succeeded => Exception == null;
    }

    /// <summary>A whole client operation and the remote calls made for it.</summary>
    public class ClientOperationMetrics
    {
        public ClientOperationMetrics(DateTimeOffset start, TimeSpan duration, Exception? exception, bool wasCancelled, IReadOnlyList<RpcCallMetrics> rpcCalls)
        {
            Start = start;
            Duration = duration;
            Exception = exception;
            WasCancelled = wasCancelled;
            RpcCalls = rpcCalls;
        }

        public DateTimeOffset Start { get; }
        public TimeSpan Duration { get; }
        public Exception? Exception { get; }
        public bool Succeeded => Exception == null;
        public bool WasCancelled { get; }
        public IReadOnlyList<RpcCallMetrics> RpcCalls { get; }
    }

    /// <summary>Told of each remote call and each finished client operation.</summary>
    public interface ITentacleClientObserver
    {
        void RpcCallCompleted(RpcCallMetrics rpcCallMetrics, ITentacleClientTaskLog taskLog);
        void UploadFileCompleted(ClientOperationMetrics clientOperationMetrics, ITentacleClientTaskLog taskLog);
        void DownloadFileCompleted(ClientOperationMetrics clientOperationMetrics, ITentacleClientTaskLog taskLog);
        void ExecuteScriptCompleted(ClientOperationMetrics clientOperationMetrics, ITentacleClientTaskLog taskLog);
    }
}

namespace Octopus.Tentacle.Contracts.Observability.ClientServiceWrappers
{
    /// <summary>
    /// Times the remote calls of one client operation, keeps their metrics for the operation's own, and
    /// tells the observer of each call as it ends.
    /// </summary>
    public class RpcCallRecorder
    {
        readonly ITentacleClientObserver observer;
        readonly ITentacleClientTaskLog taskLog;
        readonly List<RpcCallMetrics> calls = new();
        readonly DateTimeOffset start = DateTimeOffset.UtcNow;
        readonly Stopwatch operation = Stopwatch.StartNew();

        public RpcCallRecorder(ITentacleClientObserver observer, ITentacleClientTaskLog taskLog)
        {
            this.observer = observer;
            this.taskLog = taskLog;
        }

        public IReadOnlyList<RpcCallMetrics> RpcCalls
        {
            get
            {
                lock (calls) return calls.ToList();
            }
        }

        public void Record(RpcCallMetrics metrics)
        {
            lock (calls) calls.Add(metrics);
            observer.RpcCallCompleted(metrics, taskLog);
        }

        /// <summary>The metrics of the operation so far, ended by the given error (null: it succeeded).</summary>
        public ClientOperationMetrics Finish(Exception? exception, bool wasCancelled)
            => new(start, operation.Elapsed, exception, wasCancelled, RpcCalls);
    }
}

namespace Octopus.Tentacle.Contracts.Legacy
{
    /// <summary>
    /// Agents older than a service answer "service not found" for it. For the runtimes registered here that
    /// answer is remembered per end point and service, so the client goes straight to the older service after.
    /// </summary>
    public static class ServiceNotFoundCache
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, System.Collections.Concurrent.ConcurrentDictionary<string, bool>> Caches = new();

        public static void Register(object runtime) => Caches.GetValue(runtime, _ => new(StringComparer.OrdinalIgnoreCase));

        public static bool IsKnownMissing(object runtime, Uri endpoint, string serviceName)
            => Caches.TryGetValue(runtime, out var cache) && cache.ContainsKey(Key(endpoint, serviceName));

        /// <summary>Remembers the answer if it is a "service not found" one and the runtime is registered.</summary>
        public static bool Remember(object runtime, Uri endpoint, string serviceName, Exception error)
        {
            if (!IsServiceNotFound(error)) return false;
            if (Caches.TryGetValue(runtime, out var cache)) cache[Key(endpoint, serviceName)] = true;
            return true;
        }

        public static bool IsServiceNotFound(Exception error)
            => error is Halibut.HalibutClientException && error.Message.Contains("Service not found", StringComparison.OrdinalIgnoreCase);

        static string Key(Uri endpoint, string serviceName) => endpoint.AbsoluteUri + "|" + serviceName;
    }
}
