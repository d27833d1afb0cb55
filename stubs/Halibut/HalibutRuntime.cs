// Stand-in for the Halibut remote-call library (outside code that no registry here serves): written from this program's calls.
// A server that commands other machines is not rebuilt here: this runtime opens no connection to an agent and
// accepts none. It keeps the trusted thumbprints, the settings and the connection logs in-process. A call to a
// listening agent (https://, wss://) fails at once as unreachable and is written to that end point's log; a call to
// a polling end point (poll://, queue://) waits in that end point's pending-request queue, where a runtime of this
// process that polls the address (PollForRPCOverQueueAsync) runs it against its own services, and where a request
// nobody collects times out as an offline polling agent's would.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Halibut.Diagnostics;
using Halibut.Diagnostics.LogCreators;
using Halibut.Queue;
using Halibut.Queue.MessageStreamWrapping;
using Halibut.ServiceModel;
using Halibut.Transport;
using Halibut.Transport.Observability;
using Halibut.Transport.Protocol;

namespace Halibut
{
    /// <summary>What to do with a client whose certificate is not trusted.</summary>
    public enum UnauthorizedClientConnectResponse
    {
        BlockConnection,
        AllowConnection
    }

    public interface IHalibutRuntime : IAsyncDisposable
    {
        HalibutTimeoutsAndLimits TimeoutsAndLimits { get; }
        ILogFactory Logs { get; }
        Func<string, string, UnauthorizedClientConnectResponse> OnUnauthorizedClientConnect { get; set; }
        int Listen(int port);
        void ListenWebSocket(string endpoint);
        void Trust(string clientThumbprint);
        void TrustOnly(IReadOnlyList<string> thumbprints);
        bool IsTrusted(string remoteThumbprint);
        TService CreateClient<TService>(ServiceEndPoint endpoint);
        TAsyncClient CreateAsyncClient<TService, TAsyncClient>(ServiceEndPoint endpoint);
        Task<ServiceEndPoint> DiscoverAsync(ServiceEndPoint endpoint, CancellationToken cancellationToken);
        Task PollForRPCOverQueueAsync(Uri pollUri, CancellationToken cancellationToken);
        Task DisconnectAsync(ServiceEndPoint endpoint, CancellationToken cancellationToken);
    }

    public class HalibutRuntime : IHalibutRuntime
    {
        readonly HashSet<string> trusted = new(StringComparer.OrdinalIgnoreCase);
        readonly List<int> listeningPorts = new();
        readonly List<string> webSocketPrefixes = new();
        readonly ConcurrentDictionary<Uri, IPendingRequestQueue> queues = new();
        readonly IServiceFactory serviceFactory;
        readonly IRpcObserver rpcObserver;
        readonly IPendingRequestQueueFactory pendingRequestQueueFactory;
        readonly CancellationTokenSource disposed = new();

        public HalibutRuntime(HalibutTimeoutsAndLimits timeoutsAndLimits = null)
            : this(null, null, timeoutsAndLimits, null, null, null)
        {
        }

        internal HalibutRuntime(X509Certificate2 serverCertificate, IServiceFactory serviceFactory, HalibutTimeoutsAndLimits timeoutsAndLimits,
            ILogFactory logFactory, IRpcObserver rpcObserver, Func<QueueMessageSerializer, IPendingRequestQueueFactory> pendingRequestQueueFactory,
            MessageStreamWrappers messageStreamWrappers = null)
        {
            ServerCertificate = serverCertificate;
            this.serviceFactory = serviceFactory ?? new DelegateServiceFactory();
            TimeoutsAndLimits = timeoutsAndLimits ?? HalibutTimeoutsAndLimits.RecommendedValues();
            Logs = logFactory ?? new InMemoryConnectionLogCreator().ToCachingLogFactory();
            this.rpcObserver = rpcObserver;
            this.pendingRequestQueueFactory = pendingRequestQueueFactory?.Invoke(new QueueMessageSerializer(messageStreamWrappers));
        }

        /// <summary>WebSocket listeners need an OS with HTTP.sys (Windows).</summary>
        public static bool OSSupportsWebSockets => OperatingSystem.IsWindows();

        public X509Certificate2 ServerCertificate { get; }
        public HalibutTimeoutsAndLimits TimeoutsAndLimits { get; }
        public ILogFactory Logs { get; }
        public Func<string, string, UnauthorizedClientConnectResponse> OnUnauthorizedClientConnect { get; set; }

        /// <summary>The page shown to a browser that connects without a client certificate, and its headers.</summary>
        public string FriendlyHtmlPageContent { get; private set; }
        public IReadOnlyDictionary<string, string> FriendlyHtmlPageHeaders { get; private set; } = new Dictionary<string, string>();

        public void SetFriendlyHtmlPageContent(string content) => FriendlyHtmlPageContent = content;

        public void SetFriendlyHtmlPageHeaders(IEnumerable<KeyValuePair<string, string>> headers)
            => FriendlyHtmlPageHeaders = headers.ToDictionary(h => h.Key, h => h.Value);

        /// <summary>
        /// Takes the port for polling agents and returns it; port 0 takes a free one. No agent connection is
        /// accepted on it (see the top of this file).
        /// </summary>
        public int Listen(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            else if (port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
            {
                throw new ArgumentOutOfRangeException(nameof(port), port, "Not a TCP port.");
            }

            lock (listeningPorts) listeningPorts.Add(port);
            return port;
        }

        public void ListenWebSocket(string endpoint)
        {
            lock (webSocketPrefixes) webSocketPrefixes.Add(endpoint);
        }

        public void Trust(string clientThumbprint)
        {
            lock (trusted) trusted.Add(clientThumbprint);
        }

        public void TrustOnly(IReadOnlyList<string> thumbprints)
        {
            lock (trusted)
            {
                trusted.Clear();
                foreach (var thumbprint in thumbprints) trusted.Add(thumbprint);
            }
        }

        public bool IsTrusted(string remoteThumbprint)
        {
            lock (trusted) return remoteThumbprint != null && trusted.Contains(remoteThumbprint);
        }

        public TService CreateClient<TService>(ServiceEndPoint endpoint)
            => HalibutProxy.Create<TService>(this, typeof(TService), endpoint);

        public TAsyncClient CreateAsyncClient<TService, TAsyncClient>(ServiceEndPoint endpoint)
            => HalibutProxy.Create<TAsyncClient>(this, typeof(TService), endpoint);

        /// <summary>A listening agent cannot be reached from this runtime (see the top of this file).</summary>
        public Task<ServiceEndPoint> DiscoverAsync(ServiceEndPoint endpoint, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var error = Unreachable(endpoint);
            Logs.ForEndpoint(endpoint.BaseUri).WriteException(EventType.Error, "Discovery of {0} failed", error, endpoint.BaseUri);
            return Task.FromException<ServiceEndPoint>(error);
        }

        /// <summary>Runs the requests queued for the address against this runtime's services until cancelled.</summary>
        public async Task PollForRPCOverQueueAsync(Uri pollUri, CancellationToken cancellationToken)
        {
            using var both = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposed.Token);
            var queue = QueueFor(pollUri);
            while (true)
            {
                var next = await queue.DequeueAsync(both.Token);
                var response = await ServiceInvoker.Invoke(serviceFactory, next.RequestMessage, next.CancellationToken);
                await queue.ApplyResponse(response, next.RequestMessage.ActivityId);
            }
        }

        /// <summary>No connection to an agent is ever opened in this stand-in, so none is left to close.</summary>
        public Task DisconnectAsync(ServiceEndPoint endpoint, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        IPendingRequestQueue QueueFor(Uri address)
            => queues.GetOrAdd(ServiceEndPoint.NormalizeBaseUri(address), uri => pendingRequestQueueFactory?.CreateQueue(uri) ?? new PendingRequestQueue(TimeoutsAndLimits.PollingRequestQueueTimeout));

        static HalibutClientException Unreachable(ServiceEndPoint endpoint)
            => new($"An error occurred when sending a request to '{endpoint.BaseUri}': this server has no transport to agents (a stand-in), so the endpoint could not be reached.",
                new SocketException((int)SocketError.HostUnreachable));

        /// <summary>Sends one request: into the queue of a polling address, or fails for a listening one.</summary>
        internal async Task<object> SendAsync(RequestMessage request, CancellationToken cancellationToken)
        {
            var endpoint = request.Destination;
            rpcObserver?.StartCall(request);
            try
            {
                if (!endpoint.IsPollingEndpoint && endpoint.BaseUri.Scheme != "queue")
                    throw Unreachable(endpoint);
                var response = await QueueFor(endpoint.BaseUri).QueueAndWaitAsync(request, cancellationToken);
                if (response.Error != null)
                    throw new Exceptions.ServiceInvocationHalibutClientException(response.Error.Message + Environment.NewLine + "Server exception: " + response.Error.Details);
                return response.Result;
            }
            catch (HalibutClientException ex)
            {
                Logs.ForEndpoint(endpoint.BaseUri).WriteException(EventType.Error, "Request {0}.{1} to {2} failed", ex, request.ServiceName, request.MethodName, endpoint.BaseUri);
                throw;
            }
            finally
            {
                rpcObserver?.StopCall(request);
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (disposed.IsCancellationRequested) return;
            await disposed.CancelAsync();
            foreach (var queue in queues.Values) await queue.DisposeAsync();
            queues.Clear();
        }
    }

    /// <summary>The client of a service contract: each method call becomes a request sent through the runtime.</summary>
    public class HalibutProxy : DispatchProxy
    {
        HalibutRuntime runtime;
        Type serviceType;
        ServiceEndPoint endpoint;

        internal static TClient Create<TClient>(HalibutRuntime runtime, Type serviceType, ServiceEndPoint endpoint)
        {
            var proxy = DispatchProxy.Create<TClient, HalibutProxy>();
            var halibutProxy = (HalibutProxy)(object)proxy;
            halibutProxy.runtime = runtime;
            halibutProxy.serviceType = serviceType;
            halibutProxy.endpoint = endpoint;
            return proxy;
        }

        static readonly MethodInfo CastTask = typeof(HalibutProxy).GetMethod(nameof(Cast), BindingFlags.NonPublic | BindingFlags.Static)!;

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            args ??= Array.Empty<object>();
            var options = args.OfType<HalibutProxyRequestOptions>().FirstOrDefault();
            var cancellationToken = options?.RequestCancellationToken ?? args.OfType<CancellationToken>().FirstOrDefault();
            var methodName = targetMethod.Name.EndsWith("Async") && serviceType.GetMethod(targetMethod.Name) == null
                ? targetMethod.Name[..^"Async".Length]
                : targetMethod.Name;
            var request = new RequestMessage
            {
                Id = $"{serviceType.Name}::{methodName}[{Guid.NewGuid():N}]",
                ActivityId = Guid.NewGuid(),
                Destination = endpoint,
                ServiceName = serviceType.Name,
                MethodName = methodName,
                Params = args.Where(a => a is not HalibutProxyRequestOptions and not CancellationToken).ToArray()
            };
            var sent = runtime.SendAsync(request, cancellationToken);

            var returnType = targetMethod.ReturnType;
            if (returnType == typeof(Task)) return sent;
            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
                return CastTask.MakeGenericMethod(returnType.GetGenericArguments()[0]).Invoke(null, new object[] { sent });
            var result = sent.GetAwaiter().GetResult();
            return returnType == typeof(void) ? null : result;
        }

        static async Task<T> Cast<T>(Task<object> task) => (T)await task;
    }
}
