using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Logging;
using CalvaDor.Extensibility.Web.Api;
using CalvaDor.Web;
using Yarp.ReverseProxy.Forwarder;
using Yarp.ReverseProxy.Transforms;
using Yarp.ReverseProxy.Transforms.Builder;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
    /// <summary>
    /// Relays browser trace posts on one fixed route to the collector read from the environment at
    /// type load, with the route gated by a feature toggle.
    /// </summary>
    public class OtlpProxy
    {
        const string TracesApiEndpoint = "/api/otlp/v1/traces";
        static readonly OtelExporterConfiguration OtelExporterTracesConfiguration = OtelExporterConfiguration.ReadTracesConfigurationFromEnvironment();
        static readonly CloudSerilogProperties CloudSerilogProperties = CloudSerilogProperties.Read();
        CachedOpenTelemetryForceSampleToggle forceSampleToggle;

        public OtlpProxy(CachedOpenTelemetryForceSampleToggle forceSampleToggle)
        {
            this.forceSampleToggle = forceSampleToggle;
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseMiddleware<RouteTogglingMiddleware<OtlpProxyV2FeatureToggle>>(TracesApiEndpoint);
        }

        public IEndpointConventionBuilder MapProxyEndpoint(IEndpointRouteBuilder endpointBuilder)
        {
            // With no collector configured, posts are still accepted and answered 200 so clients
            // see success, but nothing is forwarded.
            if (OtelExporterTracesConfiguration == null)
            {
                return endpointBuilder.MapPost(TracesApiEndpoint, () => Results.Ok());
            }

            return endpointBuilder.MapForwarder(TracesApiEndpoint, OtelExporterTracesConfiguration.Endpoint, configureTransform =>
            {
                // Adding response transform to return 500 whenever the destination endpoint returns an unauthorized response,
                // this means OTLP exporters (e.g., Node.js) will retry sending traces later (if using the client side feature toggle to enable OTel),
                // and we avoid 401 when we log the request based on the response code in our custom logging middleware (i.e.: HttpRequestLoggingMiddleware).
                configureTransform.AddResponseTransform(
                    async responseContext =>
                    {
                        // The transform has no asynchronous work; awaiting a completed task only
                        // satisfies the async delegate shape.
                        await ValueTask.CompletedTask;
                        if (responseContext.ProxyResponse?.StatusCode == HttpStatusCode.Unauthorized)
                            responseContext.HttpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    });

                // Setting an empty path set to ignore incoming request's path.
                // Ref: https://docs.microsoft.com/en-us/aspnet/core/fundamentals/servers/yarp/transforms?view=aspnetcore-9.0#path-transforms
                // Without this forwarding requests to the OtlpProxy server using the *v1/traces* path would result in a request being sent to endpoint/*v1/traces* (due to including the base path in the configured endpoint)
                configureTransform.AddPathSet(string.Empty);

                // Leave just the body and the content type header
                // Ref: https://docs.microsoft.com/en-us/aspnet/core/fundamentals/servers/yarp/transforms?view=aspnetcore-9.0#common-request-header-transforms
                configureTransform.AddRequestHeadersAllowed("Content-Type", "User-Agent");

                AddCloudResourceProperties(configureTransform);

                configureTransform.AddRequestTransform(transformContext =>
                {
                    // Checked on every forwarded request, so a change to the cached toggle takes
                    // effect without remapping the route.
                    if (forceSampleToggle.IsEnabled)
                        transformContext.ProxyRequest.Headers.Add("X-Force-Sample", "true");

                    return ValueTask.CompletedTask;
                });

                // Add all headers specified by the user
                foreach (var header in OtelExporterTracesConfiguration.Headers?.GetValues() ?? [])
                {
                    // These are added after the header allow-list, so configured headers such as
                    // credentials are still sent; the final argument appends rather than replaces.
                    configureTransform.AddRequestHeader(header.Key, header.Value, true);
                }
            });
        }

        static void AddCloudResourceProperties(TransformBuilderContext configureTransform)
        {
            // The header is only added when a short id exists, so non-cloud installs send no empty
            // header.
            if (!string.IsNullOrEmpty(CloudSerilogProperties.ShortId))
            {
                configureTransform.AddRequestHeader("X-Octopus-Cloud-ShortId", CloudSerilogProperties.ShortId);
            }
        }

        public class WebServiceContributor : IContributeToWebServices
        {
            public void ContributeTo(IServiceCollection services)
            {
                // Matches the early return in MapProxyEndpoint: the forwarder is only registered
                // when a collector is configured and the route actually forwards.
                if (OtelExporterTracesConfiguration == null)
                {
                    return;
                }

                services.AddHttpForwarder();
            }
        }
    }
}
