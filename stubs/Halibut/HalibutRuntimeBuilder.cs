// Stand-in for the Halibut remote-call library (outside code that no registry here serves): written from this program's calls.
// Collects a runtime's settings and builds it. The transport settings (TLS versions, connection and serializer
// observers) are kept on the builder: the runtime they would configure opens no agent connection (see HalibutRuntime.cs).
using System.Security.Cryptography.X509Certificates;
using Halibut.Diagnostics;
using Halibut.Queue;
using Halibut.Queue.MessageStreamWrapping;
using Halibut.ServiceModel;
using Halibut.Transport;
using Halibut.Transport.Observability;
using Halibut.Transport.Protocol;

namespace Halibut
{
    /// <summary>
    /// Each With method but WithMessageSerializer stores its argument, replacing any earlier one,
    /// and returns the same builder, so calls chain in any order; WithMessageSerializer runs its
    /// action at once on the one serializer builder. Build hands the stored values to the runtime's
    /// internal constructor, which gives a null service factory, limits or log factory a default.
    /// </summary>
    public class HalibutRuntimeBuilder
    {
        X509Certificate2 serverCertificate;
        IServiceFactory serviceFactory;
        HalibutTimeoutsAndLimits halibutTimeoutsAndLimits;
        ILogFactory logFactory;
        IRpcObserver rpcObserver;
        MessageStreamWrappers queueMessageStreamWrappers;
        Func<QueueMessageSerializer, IPendingRequestQueueFactory> pendingRequestQueueFactory;

        public MessageSerializerBuilder MessageSerializer { get; } = new();
        public IConnectionsObserver ConnectionsObserver { get; private set; }
        public ISecureConnectionObserver SecureConnectionObserver { get; private set; }
        public ISslConfigurationProvider SslConfigurationProvider { get; private set; } = new DefaultSslConfigurationProvider();

        public HalibutRuntimeBuilder WithServerCertificate(X509Certificate2 certificate)
        {
            serverCertificate = certificate;
            return this;
        }

        public HalibutRuntimeBuilder WithServiceFactory(IServiceFactory factory)
        {
            serviceFactory = factory;
            return this;
        }

        public HalibutRuntimeBuilder WithHalibutTimeoutsAndLimits(HalibutTimeoutsAndLimits timeoutsAndLimits)
        {
            halibutTimeoutsAndLimits = timeoutsAndLimits;
            return this;
        }

        public HalibutRuntimeBuilder WithLogFactory(ILogFactory factory)
        {
            logFactory = factory;
            return this;
        }

        public HalibutRuntimeBuilder WithRpcObserver(IRpcObserver observer)
        {
            rpcObserver = observer;
            return this;
        }

        public HalibutRuntimeBuilder WithMessageSerializer(Action<MessageSerializerBuilder> configure)
        {
            configure(MessageSerializer);
            return this;
        }

        public HalibutRuntimeBuilder WithConnectionsObserver(IConnectionsObserver observer)
        {
            ConnectionsObserver = observer;
            return this;
        }

        public HalibutRuntimeBuilder WithSecureConnectionObserver(ISecureConnectionObserver observer)
        {
            SecureConnectionObserver = observer;
            return this;
        }

        public HalibutRuntimeBuilder WithSslConfigurationProvider(ISslConfigurationProvider provider)
        {
            SslConfigurationProvider = provider;
            return this;
        }

        public HalibutRuntimeBuilder WithQueueMessageStreamWrappers(MessageStreamWrappers wrappers)
        {
            queueMessageStreamWrappers = wrappers;
            return this;
        }

        /// <summary>The factory of the queues that hold requests for polling end points, given the queue's serializer.</summary>
        public HalibutRuntimeBuilder WithPendingRequestQueueFactory(Func<QueueMessageSerializer, IPendingRequestQueueFactory> factory)
        {
            pendingRequestQueueFactory = factory;
            return this;
        }

        public HalibutRuntime Build()
            => new(serverCertificate, serviceFactory, halibutTimeoutsAndLimits, logFactory, rpcObserver, pendingRequestQueueFactory, queueMessageStreamWrappers);
    }
}
