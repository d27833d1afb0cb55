/*
 * Adds each request header whose name starts with X-Context- (in any case) as a Serilog log
 * context property while the downstream pipeline runs.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.CoreUtilities.Extensions;
using Serilog.Context;
using Serilog.Core.Enrichers;

namespace CalvaDor.Web.Middleware
{
    public class LogContextEnrichingMiddleware
    {
        private const string ContextHeaderIdentifier = "X-Context-";
        private readonly RequestDelegate next;

        public LogContextEnrichingMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(HttpContext httpContext, ICorrelationIdProvider correlationIdProvider)
        {
            // Keeps only the first value of each matching header and drops blank ones, so an empty
            // X-Context- header adds no property.
            var headerEnrichments = httpContext.Request.Headers
                .Where(header => header.Key.StartsWith(ContextHeaderIdentifier, StringComparison.OrdinalIgnoreCase))
                .Select(header => new { Name = header.Key, Value = header.Value.FirstOrDefault() })
                .Where(header => !string.IsNullOrWhiteSpace(header.Value))
                .ToArray();

            // With no qualifying headers, the pipeline runs without pushing an empty context.
            if (headerEnrichments.None())
            {
                await next(httpContext);
            }
            else
            {
                // The pushed properties stay in place until the using block disposes them, after
                // downstream has finished.
                using (LogContext.Push(headerEnrichments
                           .Select(header => new PropertyEnricher(CleanHeaderName(header.Name), header.Value, false))
                           .Cast<Serilog.Core.ILogEventEnricher>().ToArray()))
                {
                    await next(httpContext);
                }
            }
        }

        /// <summary>
        /// Lowercases the name and strips the prefix, so "X-Context-TenantId" becomes "tenantid".
        /// </summary>
        internal static string CleanHeaderName(string header) =>
            header.ToLowerInvariant().Replace(ContextHeaderIdentifier.ToLowerInvariant(), string.Empty);
    }
}
