/*
 * Records gRPC message sizes for metrics, tagged with the call's method name. Unary requests are
 * measured before the handler runs and responses after it returns; for duplex streams the reader
 * and writer are wrapped so each message is measured as it is read or written. Messages that are
 * not protobuf IMessage instances pass through unmeasured.
 */
using System;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

namespace CalvaDor.Web.Grpc
{
    public class GrpcMessageMetricsInterceptor : Interceptor
    {
        readonly GrpcMetricsProducer grpcMetricsProducer;
        public GrpcMessageMetricsInterceptor(GrpcMetricsProducer grpcMetricsProducer)
        {
            this.grpcMetricsProducer = grpcMetricsProducer;
        }

        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request, ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation) where TRequest : class where TResponse : class
        {
            if (request is IMessage requestMessage)
            {
                // Recorded before the handler runs, so the incoming size is captured even when the
                // handler later throws.
                grpcMetricsProducer.RecordIncomingMessageSize(requestMessage, context.Method);
            }
            var response = await base.UnaryServerHandler(request, context, continuation);
            // Not reached if the handler throws, so failed calls record no outgoing size.
            if (response is IMessage responseMessage)
            {
                grpcMetricsProducer.RecordOutgoingMessageSize(responseMessage, context.Method);
            }
            return response;
        }

        public override async Task DuplexStreamingServerHandler<TRequest, TResponse>(IAsyncStreamReader<TRequest> requestStream,
            IServerStreamWriter<TResponse> responseStream, ServerCallContext context,
            DuplexStreamingServerMethod<TRequest, TResponse> continuation)
        {
            var observableReader = new ObservableAsyncStreamReader<TRequest>(requestStream, context, grpcMetricsProducer);
            var observableWriter = new ObservableAsyncStreamWriter<TResponse>(responseStream, context, grpcMetricsProducer);
            // The service method receives the wrappers, so every read and write it performs is
            // measured; server-streaming and client-streaming calls use the base behaviour and are
            // not measured here.
            await continuation(observableReader, observableWriter, context);
        }
    }
    
    /// <summary>
    /// Decorator over a request stream that records each message's size as it is read.
    /// </summary>
    public class ObservableAsyncStreamReader<TRequest> : IAsyncStreamReader<TRequest>
    {
        readonly ServerCallContext context;
        readonly GrpcMetricsProducer grpcMetricsProducer;
        readonly IAsyncStreamReader<TRequest> inner;

        public ObservableAsyncStreamReader(IAsyncStreamReader<TRequest> requestStream, ServerCallContext context, GrpcMetricsProducer grpcMetricsProducer)
        {
            this.context = context;
            this.grpcMetricsProducer = grpcMetricsProducer;
            inner = requestStream;
        }
        
        public async Task<bool> MoveNext(System.Threading.CancellationToken cancellationToken)
        {
            var result = await inner.MoveNext(cancellationToken);
            // Only a successful MoveNext leaves a valid Current; at stream end nothing is
            // recorded.
            if (result && Current is IMessage message)
            {
                grpcMetricsProducer.RecordIncomingMessageSize(message, context.Method);
            }
            return result;
        }

        public TRequest Current => inner.Current;
    }

    public partial class ObservableAsyncStreamWriter<TResponse> : IServerStreamWriter<TResponse>, IAsyncStreamWriter<TResponse>
    {
        readonly GrpcMetricsProducer grpcMetricsProducer;
        readonly IServerStreamWriter<TResponse> inner;
        readonly ServerCallContext context;
        public WriteOptions? WriteOptions { get; set; }

        public async Task WriteAsync(TResponse message)
        {
            await WriteCore(message);
        }

        /// <summary>
        /// Explicit implementation, so the cancellable overload is only reachable through the
        /// IAsyncStreamWriter interface.
        /// </summary>
        async Task IAsyncStreamWriter<TResponse>.WriteAsync(TResponse message, System.Threading.CancellationToken cancellationToken)
        {
            await WriteCore(message, cancellationToken);
        }
        /// <summary>
        /// Both WriteAsync overloads funnel into here, so a size is recorded once per message
        /// whichever overload callers use.
        /// </summary>
        async Task WriteCore(TResponse message, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            if (message is IMessage outgoingMessageSize)
            {
                grpcMetricsProducer.RecordOutgoingMessageSize(outgoingMessageSize, context.Method);
            }
            // The size is recorded before the write, so a write that fails still counts as
            // outgoing.
            await inner.WriteAsync(message, cancellationToken);
        }
    }
}
