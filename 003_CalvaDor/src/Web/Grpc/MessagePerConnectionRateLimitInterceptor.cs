/*
 * Applies ChannelRateLimiter permits to incoming gRPC calls. Unary and server-streaming calls take
 * one permit before the handler runs, while duplex calls take one permit per request-stream read,
 * so a long-lived stream is throttled message by message. A refused permit surfaces as the
 * ResourceExhausted RpcException thrown by AcquireOrThrow, ending the call; when the limiter's
 * feature toggle is off, every call passes.
 */
using System;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace CalvaDor.Web.Grpc
{
    public class MessagePerConnectionRateLimitInterceptor : Interceptor
    {
        ChannelRateLimiter limiter;

        public MessagePerConnectionRateLimitInterceptor(ChannelRateLimiter limiter)
        {
            this.limiter = limiter;
        }

        public override async Task ServerStreamingServerHandler<TRequest, TResponse>(TRequest request, IServerStreamWriter<TResponse> responseStream,
            ServerCallContext context,
            ServerStreamingServerMethod<TRequest, TResponse> continuation)
        {
            // Acquired before the handler starts, so a refused call writes nothing to the response
            // stream.
            await limiter.AcquireOrThrow(context, context.CancellationToken);
            await base.ServerStreamingServerHandler(request, responseStream, context, continuation);
        }

        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request, ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
        {
            await limiter.AcquireOrThrow(context, context.CancellationToken);
            return await base.UnaryServerHandler(request, context, continuation);
        }
        
        public override async Task DuplexStreamingServerHandler<TRequest, TResponse>(IAsyncStreamReader<TRequest> requestStream,
            IServerStreamWriter<TResponse> responseStream, ServerCallContext context,
            DuplexStreamingServerMethod<TRequest, TResponse> continuation)
        {
            // The permit check moves into the wrapped reader; the response stream is passed
            // through unwrapped.
            var streamReader = new RateLimitingAsyncStreamReader<TRequest>(requestStream, context, limiter);
            await continuation(streamReader, responseStream, context);
        }
    }

    public struct RateLimitingAsyncStreamReader<TRequest>(IAsyncStreamReader<TRequest> requestStream, ServerCallContext serverCallContext, ChannelRateLimiter limiter) : IAsyncStreamReader<TRequest>
    {
        public async Task<bool> MoveNext(System.Threading.CancellationToken cancellationToken)
        {
            var result = await requestStream.MoveNext(cancellationToken);
            // A permit is requested after every MoveNext, whether or not it produced a message.
            await limiter.AcquireOrThrow(serverCallContext, cancellationToken);
            return result;
        }

        public TRequest Current => requestStream.Current;
    }
}
