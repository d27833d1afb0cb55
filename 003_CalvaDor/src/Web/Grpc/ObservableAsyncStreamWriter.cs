using Grpc.Core;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

namespace CalvaDor.Web.Grpc
{
    /// <summary>
    /// The constructor of the writer that measures each outgoing message (the rest of the class is
    /// beside GrpcMessageMetricsInterceptor).
    /// </summary>
    public partial class ObservableAsyncStreamWriter<TResponse>
    {
        public ObservableAsyncStreamWriter(IServerStreamWriter<TResponse> responseStream, ServerCallContext context, GrpcMetricsProducer grpcMetricsProducer)
        {
            this.grpcMetricsProducer = grpcMetricsProducer;
            this.context = context;
            inner = responseStream;
        }
    }
}
