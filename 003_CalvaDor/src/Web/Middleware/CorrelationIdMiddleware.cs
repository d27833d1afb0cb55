/*
 * Sets the correlation id for a request. It takes the first X-Correlation-ID value, or the
 * framework's TraceIdentifier when that header is missing. The id is adopted by the scoped
 * provider, tagged on the current activity and pushed as a log property for the rest of the
 * pipeline.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.TinyTypes;
using Serilog.Context;

namespace CalvaDor.Web.Middleware
{
    public class CorrelationIdMiddleware
    {
        readonly RequestDelegate next;

        public CorrelationIdMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(HttpContext httpContext, ICorrelationIdProvider correlationIdProvider)
        {
            const string correlationHeaderName = "X-Correlation-ID";

            httpContext.Request.Headers.TryGetValue(correlationHeaderName, out var incomingCorrelationHeader);

            // With two header values "a" and "b", the id is "a".
            var incomingCorrelationId = TinyType<string>.Create<CorrelationId>(incomingCorrelationHeader.FirstOrDefault() ?? httpContext.TraceIdentifier);
            correlationIdProvider.AdoptCorrelationId(incomingCorrelationId);

            System.Diagnostics.Activity.Current?.SetTag(ActivityTags.CorrelationId, incomingCorrelationId);
            // The log property is removed when the using block ends, after downstream middleware
            // completes.
            using (LogContext.PushProperty("CorrelationId", incomingCorrelationId.Value))
            {
                await next(httpContext);
            }
        }
    }
}
