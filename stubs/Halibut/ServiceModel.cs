// Stand-in for the Halibut remote-call library (outside code that no registry here serves): written from this program's calls.
// The messages of a call, the services a runtime hosts, and the queue that holds requests for polling end points
// until they are collected. Requests and responses stay in-process: nothing here crosses a network.
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Authentication;
using Halibut.Transport.Protocol;

namespace Halibut.Transport.Protocol
{
    /// <summary>One call: which service and method, with what arguments, to which end point.</summary>
    public class RequestMessage
    {
        public string Id { get; set; }
        public Guid ActivityId { get; set; }
        public ServiceEndPoint Destination { get; set; }
        public string ServiceName { get; set; }
        public string MethodName { get; set; }
        public object[] Params { get; set; }
    }

    public class ServerError
    {
        public string Message { get; set; }
        public string Details { get; set; }
        public string HalibutErrorType { get; set; }
    }

    /// <summary>The answer to one request (same Id): a result or an error.</summary>
    public class ResponseMessage
    {
        public string Id { get; set; }
        public object Result { get; set; }
        public ServerError Error { get; set; }

        public static ResponseMessage FromResult(RequestMessage request, object result) => new() { Id = request.Id, Result = result };

        public static ResponseMessage FromException(RequestMessage request, Exception ex) => new()
        {
            Id = request.Id,
            Error = new ServerError { Message = ex.Message, Details = ex.ToString(), HalibutErrorType = ex.GetType().FullName }
        };
    }

    /// <summary>A request taken from a queue, with the token that is cancelled when its caller gives up.</summary>
    public class RequestMessageWithCancellationToken
    {
        public RequestMessageWithCancellationToken(RequestMessage requestMessage, CancellationToken cancellationToken)
        {
            RequestMessage = requestMessage;
            CancellationToken = cancellationToken;
        }

        public RequestMessage RequestMessage { get; }
        public CancellationToken CancellationToken { get; }
    }

    /// <summary>Settings of the message serializer (kept by the runtime; messages here stay in-process).</summary>
    public class MessageSerializerBuilder
    {
        public bool LegacyContractSupport { get; private set; }
        public Transport.Observability.IMessageSerializerObserver Observer { get; private set; }

        public MessageSerializerBuilder WithLegacyContractSupport()
        {
            LegacyContractSupport = true;
            return this;
        }

        public MessageSerializerBuilder WithMessageSerializerObserver(Transport.Observability.IMessageSerializerObserver observer)
        {
            Observer = observer;
            return this;
        }
    }
}

namespace Halibut.Transport.Observability
{
    public interface IRpcObserver
    {
        void StartCall(RequestMessage request);
        void StopCall(RequestMessage request);
    }

    public interface IConnectionsObserver
    {
        void ConnectionAccepted(bool authorized);
        void ConnectionClosed(bool authorized);
    }

    public enum ConnectionDirection
    {
        Incoming,
        Outgoing
    }

    public class SecureConnectionInfo
    {
        public SecureConnectionInfo(SslProtocols sslProtocols, ConnectionDirection connectionDirection, string thumbprint)
        {
            SslProtocols = sslProtocols;
            ConnectionDirection = connectionDirection;
            Thumbprint = thumbprint;
        }

        public SslProtocols SslProtocols { get; }
        public ConnectionDirection ConnectionDirection { get; }
        public string Thumbprint { get; }
    }

    public interface ISecureConnectionObserver
    {
        void SecureConnectionEstablished(SecureConnectionInfo secureConnectionInfo);
    }

    public interface IMessageSerializerObserver
    {
        void MessageWritten(long compressedBytesWritten, long compressedBytesWrittenIntoMemory);
        void MessageRead(long compressedBytesRead, long decompressedBytesRead, long decompressedBytesReadIntoMemory);
    }
}

namespace Halibut.Transport
{
    /// <summary>The TLS versions offered on agent connections.</summary>
    public interface ISslConfigurationProvider
    {
        SslProtocols SupportedProtocols { get; }
    }

    /// <summary>None: the operating system picks the versions it allows.</summary>
    public class DefaultSslConfigurationProvider : ISslConfigurationProvider
    {
        public SslProtocols SupportedProtocols => SslProtocols.None;
    }

    /// <summary>Also the old TLS 1.0 and 1.1, for old agents.</summary>
    public class LegacySslConfigurationProvider : ISslConfigurationProvider
    {
#pragma warning disable SYSLIB0039 // TLS 1.0 and 1.1 are what this provider is for
        public SslProtocols SupportedProtocols => SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
#pragma warning restore SYSLIB0039
    }
}

namespace Halibut.ServiceModel
{
    /// <summary>A service instance handed out for one call.</summary>
    public interface IServiceLease : IDisposable
    {
        object Service { get; }
    }

    /// <summary>The services a runtime hosts, found by the contract's name.</summary>
    public interface IServiceFactory
    {
        IServiceLease CreateService(string serviceName);
        IReadOnlyList<Type> RegisteredServiceTypes { get; }
    }

    /// <summary>Hosts services made by delegates, each registered under its contract.</summary>
    public class DelegateServiceFactory : IServiceFactory
    {
        readonly Dictionary<string, Func<object>> services = new(StringComparer.OrdinalIgnoreCase);
        readonly List<Type> serviceTypes = new();

        /// <summary>The contract is the interface callers name; the implementation may be its async form.</summary>
        public void Register<TContract, TImplementation>(Func<TImplementation> implementation)
        {
            services[typeof(TContract).Name] = () => implementation();
            if (typeof(TContract).FullName != null) services[typeof(TContract).FullName] = () => implementation();
            serviceTypes.Add(typeof(TContract));
        }

        public void Register<TContract>(Func<TContract> implementation) => Register<TContract, TContract>(implementation);

        public IServiceLease CreateService(string serviceName)
        {
            if (!services.TryGetValue(serviceName, out var create))
                throw new InvalidOperationException($"Service not found: {serviceName}");
            return new Lease(create());
        }

        public IReadOnlyList<Type> RegisteredServiceTypes => serviceTypes.ToList();

        class Lease : IServiceLease
        {
            public Lease(object service) => Service = service;
            public object Service { get; }

            public void Dispose()
            {
            }
        }
    }

    /// <summary>Options of one call through an async client: its cancellation.</summary>
    public class HalibutProxyRequestOptions
    {
        public HalibutProxyRequestOptions(CancellationToken requestCancellationToken)
        {
            RequestCancellationToken = requestCancellationToken;
        }

        public CancellationToken RequestCancellationToken { get; }
    }

    /// <summary>Requests waiting for a polling end point to collect them, and their responses.</summary>
    public interface IPendingRequestQueue : IAsyncDisposable
    {
        Task ApplyResponse(ResponseMessage response, Guid requestActivityId);
        Task<RequestMessageWithCancellationToken> DequeueAsync(CancellationToken cancellationToken);
        Task<ResponseMessage> QueueAndWaitAsync(RequestMessage request, CancellationToken cancellationToken);
        bool IsEmpty { get; }
        int Count { get; }
    }

    public interface IPendingRequestQueueFactory
    {
        IPendingRequestQueue CreateQueue(Uri endpoint);
    }

    /// <summary>
    /// An in-process queue: QueueAndWaitAsync waits until the request is collected and answered; a request
    /// nobody collects within the end point's polling queue time-out is taken back and fails.
    /// </summary>
    public class PendingRequestQueue : IPendingRequestQueue
    {
        readonly TimeSpan pollingRequestQueueTimeout;
        readonly ConcurrentQueue<Pending> queue = new();
        readonly ConcurrentDictionary<string, Pending> inFlight = new();
        readonly SemaphoreSlim available = new(0);

        public PendingRequestQueue(TimeSpan pollingRequestQueueTimeout)
        {
            this.pollingRequestQueueTimeout = pollingRequestQueueTimeout;
        }

        class Pending
        {
            public Pending(RequestMessage request, CancellationToken cancellationToken)
            {
                Request = request;
                CancellationToken = cancellationToken;
            }

            public RequestMessage Request { get; }
            public CancellationToken CancellationToken { get; }
            public TaskCompletionSource<ResponseMessage> Response { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public int Collected;
        }

        public bool IsEmpty => queue.IsEmpty;
        public int Count => queue.Count;

        public async Task<ResponseMessage> QueueAndWaitAsync(RequestMessage request, CancellationToken cancellationToken)
        {
            var pending = new Pending(request, cancellationToken);
            inFlight[request.Id] = pending;
            queue.Enqueue(pending);
            available.Release();
            try
            {
                var timeout = request.Destination?.PollingRequestQueueTimeout ?? pollingRequestQueueTimeout;
                var collectedInTime = Task.Delay(timeout, cancellationToken);
                var first = await Task.WhenAny(pending.Response.Task, collectedInTime);
                if (first == pending.Response.Task)
                    return await pending.Response.Task;
                cancellationToken.ThrowIfCancellationRequested();
                // not collected in time: taken back; once collected, the caller waits for the answer
                if (Interlocked.Exchange(ref pending.Collected, 1) == 0)
                    throw new HalibutClientException($"A request was sent to a polling endpoint, but the polling endpoint did not collect the request within the allowed time ({timeout}), so the request timed out.");
                return await pending.Response.Task.WaitAsync(cancellationToken);
            }
            finally
            {
                inFlight.TryRemove(request.Id, out _);
            }
        }

        public async Task<RequestMessageWithCancellationToken> DequeueAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                await available.WaitAsync(cancellationToken);
                if (!queue.TryDequeue(out var pending)) continue;
                // one taken back by its caller (time-out or cancellation) is skipped
                if (pending.CancellationToken.IsCancellationRequested || Interlocked.Exchange(ref pending.Collected, 1) != 0) continue;
                return new RequestMessageWithCancellationToken(pending.Request, pending.CancellationToken);
            }
        }

        public Task ApplyResponse(ResponseMessage response, Guid requestActivityId)
        {
            if (response?.Id != null && inFlight.TryGetValue(response.Id, out var pending))
                pending.Response.TrySetResult(response);
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            foreach (var pending in inFlight.Values)
                pending.Response.TrySetException(new HalibutClientException("The pending request queue was disposed before the request was answered."));
            available.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>Runs a request against the service the factory hosts: the method of the same name (or its Async form).</summary>
    internal static class ServiceInvoker
    {
        public static async Task<ResponseMessage> Invoke(IServiceFactory factory, RequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                using var lease = factory.CreateService(request.ServiceName);
                var args = request.Params ?? Array.Empty<object>();
                var method = lease.Service.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(m => m.Name == request.MethodName || m.Name == request.MethodName + "Async")
                    .FirstOrDefault(m => Accepts(m, args));
                if (method == null)
                    throw new InvalidOperationException($"Service {request.ServiceName} has no method {request.MethodName} taking {args.Length} arguments.");
                var parameters = method.GetParameters();
                var callArgs = args.Concat(parameters.Skip(args.Length).Select(_ => (object)cancellationToken)).ToArray();
                object result;
                try
                {
                    result = method.Invoke(lease.Service, callArgs);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }

                if (result is Task task)
                {
                    await task;
                    result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
                }

                return ResponseMessage.FromResult(request, result);
            }
            catch (Exception ex)
            {
                return ResponseMessage.FromException(request, ex);
            }
        }

        /// <summary>The request's arguments, then only cancellation tokens.</summary>
        static bool Accepts(MethodInfo method, object[] args)
        {
            var parameters = method.GetParameters();
            if (parameters.Length < args.Length) return false;
            for (var i = 0; i < parameters.Length; i++)
            {
                if (i >= args.Length)
                {
                    if (parameters[i].ParameterType != typeof(CancellationToken)) return false;
                }
                else if (args[i] != null && !parameters[i].ParameterType.IsInstanceOfType(args[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
