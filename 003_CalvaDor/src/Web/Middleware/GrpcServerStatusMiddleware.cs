/*
 * While the web server is starting or stopping, requests are answered at once with a gRPC
 * Unavailable status in the headers and are not passed on; in any other state they continue down
 * the pipeline.
 */
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Middleware
{
    public class GrpcServerStatusMiddleware
    {
        private readonly RequestDelegate next;
        private readonly IWebServerStatusProvider serverStatusProvider;

        public GrpcServerStatusMiddleware(RequestDelegate next, IWebServerStatusProvider serverStatusProvider)
        {
            this.next = next;
            this.serverStatusProvider = serverStatusProvider;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var response = context.Response;

            if (serverStatusProvider.State == OctopusWebServerState.Starting ||
                serverStatusProvider.State == OctopusWebServerState.Stopping)
            {
                response.ContentType = "application/grpc";
                // The status goes into the grpc-status header as the numeric gRPC code, and the
                // provider's message goes into grpc-message, so clients can tell startup or
                // shutdown apart from other failures.
                response.Headers.GrpcStatus = ((int)global::Grpc.Core.StatusCode.Unavailable).ToString();
                response.Headers.GrpcMessage = serverStatusProvider.StatusMessage;

                // Complete the response.
                // Nothing is written to the response body because gRPC clients expect errors in headers.
                // See https://github.com/grpc/grpc/blob/master/doc/http-grpc-status-mapping.md
                await response.CompleteAsync();
            }
            else
            {
                // In every other server state the request continues unchanged.
                await next(context);
            }
        }
    }
}
