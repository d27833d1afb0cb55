/*
 * Sets up the ASP.NET Core host for the web API. The host calls ConfigureServices before
 * Configure. ConfigureServices registers MVC controllers with their filters, model binders,
 * serialization and Swagger, and also registers response compression, a replacement scope factory,
 * authorization handlers and policies, and form limits. Configure builds the middleware chain,
 * sends requests outside /api, /metrics and /ingest through static-content and Swagger UI
 * middleware, and maps the controller, metrics, log-ingestion and OTLP proxy endpoints. The path
 * and policy-name constants tie the two methods together: the same strings register the policies,
 * exclude paths from the static branch and map the endpoints.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NodaTime;
using Octopus.Core.Util;
using CalvaDor.Infrastructure.OpenTelemetry;
using CalvaDor.Web.Configuration;
using CalvaDor.Web.Controllers.LegacyExtensibility;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Web.Infrastructure.Binders;
using CalvaDor.Web.Infrastructure.DependencyInjection;
using CalvaDor.Web.Infrastructure.Logging;
using CalvaDor.Web.Infrastructure.OpenTelemetry;
using CalvaDor.Web.Infrastructure.Rewriting;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Serialization;
using CalvaDor.Web.Middleware;
using CalvaDor.Web.Middleware.ActionFilters;
using CalvaDor.Web.Swagger;
using Serilog.AspNetCore.Ingestion;

namespace CalvaDor.Web
{
    public class Startup
    {
        /// <summary>
        /// Used both as the mapped ingestion route and as one of the prefixes kept out of the
        /// static-content branch, so changing it here moves both together.
        /// </summary>
        const string SerilogIngestEndpointPath = "/ingest";
        /// <summary>
        /// Serves three roles: the name the policy is registered under, the policy required on the
        /// ingestion endpoint, and the value passed as OriginPropertyName.
        /// </summary>
        const string SerilogIngestAuthPolicy = "LogIngest";

        /// <summary>
        /// Mapped as the metrics route and excluded from the static-content branch, like the
        /// ingestion path.
        /// </summary>
        const string OpenTelemetryEndpointPath = "/metrics";
        const string OpenTelemetryAuthPolicy = "OpenTelemetry";
        /// <summary>
        /// Required on the endpoint returned by otlpProxy.MapProxyEndpoint; it must match the name
        /// registered in ConfigureServices, or the endpoint fails when authorization looks the
        /// policy up.
        /// </summary>
        const string OpenTelemetryIngestAuthPolicy = "OpenTelemetryIngest";

        /// <summary>
        /// The host resolves the three extra parameters from the container. Each Use call wraps
        /// everything registered after it, so the order of calls below is the order in which a
        /// request passes through the middleware.
        /// </summary>
        public void Configure(IApplicationBuilder app,
            IHostApplicationLifetime appLifetime,
            AllowAnonymousMetricsFeatureToggle allowAnonymousMetrics,
            OtlpProxy otlpProxy)
        {
            // This is required to get the useful information for configuring the Kestrel endpoints in ServerRuntimeNetworkInformation
            // For some reason its not available in the container, so we need to get it here and pass it through to the container
            appLifetime.ApplicationStarted.Register(() =>
            {
                // This runs in the ApplicationStarted callback, not directly in Configure, because
                // the server's bound addresses are only filled in once it is listening.
                var server = app.ServerFeatures.Get<IServerAddressesFeature>();
                // Without the feature, the callback returns and the listening prefixes are never
                // set.
                if (server == null)
                {
                    return;
                }

                // Resolved from the root provider at the time the callback runs, so
                // ServerRuntimeNetworkInformation must be registered as a long-lived service to
                // keep the prefixes for later requests.
                var serverRuntimeInfo = app.ApplicationServices.GetRequiredService<ServerRuntimeNetworkInformation>();
                serverRuntimeInfo.SetListeningWebPrefixes(server.Addresses);
            });

            // Holds one rule, SingleLeadingSlashRewriteRule. UseRewriter applies it after the
            // correlation, logging and compression middleware, so those see the path as it was
            // received.
            var rewriteOptions = new RewriteOptions()
                // #Configure redirect paths
                .Add(new SingleLeadingSlashRewriteRule());

            // Status, method override, correlation id and logging come first so that they cover
            // every request, including static files. UseWhen branches only for paths outside /api,
            // /metrics and /ingest, and a request the branch does not handle rejoins the main
            // chain. The error-handling middleware is registered after the static branch and
            // Swagger, so it only wraps the stages that follow it. Authentication runs last here
            // so the user is known before routing and authorization.
            app.UseMiddleware<WebServerStatusMiddleware>()
                .UseHttpMethodOverride()
                .UseMiddleware<CorrelationIdMiddleware>()
                .UseMiddleware<ActivityEnrichingMiddleware>()
                .UseMiddleware<LogContextEnrichingMiddleware>()
                .UseMiddleware<RequestLoggingMiddleware>()
                .UseMiddleware<LegacyRequestLoggerMiddleware>()
                .UseResponseCompression()
                .UseRewriter(rewriteOptions)
                .UseMiddleware<GenerateNonceMiddleware>()
                .UseMiddleware<CommonHeadersMiddleware>()
                .UseMiddleware<CorsPreflightRequestMiddleware>()
                .UseMiddleware<RedirectToHttpsMiddleware>()
                //Api requests get redirected from non-https to https in production mode. Static files and api requests do not redirect in development mode
                .UseWhen(httpContext => !httpContext.Request.Path.StartsWithSegments("/api") &&
                                        !httpContext.Request.Path.StartsWithSegments(OpenTelemetryEndpointPath) &&
                                        !httpContext.Request.Path.StartsWithSegments(SerilogIngestEndpointPath),
                    appBuilder =>
                    {
                        // This takes the json/sourceMaps output from node browserify and bundles
                        // it into the format our views expect
                        appBuilder
                            .UseMiddleware<StaticContentConventionsMiddleware>()
                            .UseMiddleware<BundledStaticContentMiddleware>()
                            .UseMiddleware<StaticContentFoldersContributorsMiddleware>();

                        // Serve a statically-built version of swagger ui
                        appBuilder.AddSwaggerUi();
                    })
                // Serve swagger.json
                .UseSwagger()
                .UseMiddleware<ErrorResponseWritingMiddleware>()
                .UseMiddleware<ErrorHandlingMiddleware>()
                .UseMiddleware<TelemetryMiddleware>()
                .UseAuthentication();

            // UseRouting picks the endpoint. UseAuthorization must sit between it and UseEndpoints
            // to enforce the RequireAuthorization metadata added below. UnitOfWorkMiddleware comes
            // before authorization, so its unit of work spans authorization and the controller
            // action.
            app.UseRouting()
                .UseMiddleware<OctopusAuthenticationMiddleware>()
                .UseMiddleware<MaintenanceModeMiddleware>()
                .UseMiddleware<DynamicContentHeadersMiddleware>()
                .UseMiddleware<OctopusClientOldVersionWarningMiddleware>()
                .UseMiddleware<UnitOfWorkMiddleware>()
                .UseAuthorization()
                .UseMiddleware<OpenFeatureUserContextMiddleware>()
                .UseMiddleware<BoundaryTrailerRewriteMiddleware>();

            // Called after the routing chain and before UseEndpoints, so anything it adds to the
            // pipeline runs at that point.
            otlpProxy.Configure(app);

            app.UseEndpoints(endpointBuilder =>
            {
                // Every controller action gets the default policy unless it opts out, for example
                // with AllowAnonymous.
                endpointBuilder.MapControllers().RequireAuthorization();
                
                // When the toggle is on, /metrics is mapped without any policy. The
                // controller-level RequireAuthorization does not reach it, so the endpoint is
                // open.
                if (allowAnonymousMetrics.IsEnabled)
                {
                    endpointBuilder.MapOpenTelemetry(OpenTelemetryEndpointPath);
                }
                else
                {
                    endpointBuilder.MapOpenTelemetry(OpenTelemetryEndpointPath)
                                   .RequireAuthorization(OpenTelemetryAuthPolicy);
                }

                // The path is given twice, once as the route and once in the ingestion config.
                endpointBuilder.MapSerilogIngestion(SerilogIngestEndpointPath, config =>
                               {
                                   config.EndpointPath = SerilogIngestEndpointPath;
                                   config.OriginPropertyName = SerilogIngestAuthPolicy;
                               })
                               .RequireAuthorization(SerilogIngestAuthPolicy);
                // The proxy endpoint only needs an authenticated user; it gets neither the
                // antiforgery nor the guest-method requirements of the default policy.
                otlpProxy.MapProxyEndpoint(endpointBuilder)
                         .RequireAuthorization(OpenTelemetryIngestAuthPolicy);
            });
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();

            // EnableForHttps is needed because compression over HTTPS is off by default. The MIME
            // list extends the framework defaults with font and SVG types.
            services.AddResponseCompression(options =>
            {
                options.EnableForHttps = true;
                options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[] { "application/x-font-ttf", "application/font-woff", "font/woff2", "image/svg+xml" });
            });

            // Filters added at the same scope run in the order they are added, so
            // RouteTemplateActionFilter runs before the rate-limiting and unit-of-work filters.
            services
                .AddControllers(options =>
                {
                    options.Filters.Add<RouteTemplateActionFilter>();
                    options.Filters.Add<RateLimitingActionFilter>();
                    options.Filters.Add<UnitOfWorkActionFilter>();
                    options.Filters.Add<FeatureToggleActionFilter>();
                    options.Filters.Add<ModelAccessorActionFilter>();
                    options.Filters.Add<LegacyExtensibilityModelAccessorActionFilter>();
                    options.Filters.Add<LocalMcpToolCallActionFilter>();

                    // Runs once, when MVC builds its application model at startup.
                    options.Conventions.Add(new RemoveNonApiControllersConvention());

                    //Leave this at true until we have removed all ArgumentNullExceptions
                    options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;

                    // This fixes Date == null / Date != null - See https://stackoverflow.com/questions/64070656/aspnetcore-date-query-string-doesnt-bind-onto-datetimenull-parameter#comment113362868_64073688
                    options.ModelBinderProviders.RemoveType<ArrayModelBinderProvider>();
                    options.ModelBinderProviders.RemoveType<CollectionModelBinderProvider>();

                    // MVC uses the first provider that returns a binder. Inserting at positions 0,
                    // 1 and 2 puts these three ahead of every built-in provider, in this order.
                    // Moving one of them later would let a framework provider claim its types
                    // first.
                    options.ModelBinderProviders.Insert(0, new ApiContractModelBinderProvider());
                    options.ModelBinderProviders.Insert(1, new OctopusCollectionModelBinderProvider());
                    options.ModelBinderProviders.Insert(2, new DateTimeZoneBinderProvider());
                })
                .AddControllersFromAppDomain()
                .AddSerialization()
                .AddControllersAsServices()
                .AddSwagger("api")
                .AddOctopusErrorResponses();

            // Replace removes the existing IServiceScopeFactory registration. Any code that
            // resolves the factory from the container then gets OctopusRequestScopeFactory as a
            // singleton.
            services.Replace(ServiceDescriptor.Singleton<IServiceScopeFactory, OctopusRequestScopeFactory>());

            // TryAddEnumerable skips this registration if the same implementation is already
            // registered, so a repeated call does not add a second setup. Options setups run in
            // registration order.
            services.TryAddEnumerable(ServiceDescriptor
                .Transient<IConfigureOptions<MvcNewtonsoftJsonOptions>, OctopusMvcJsonOptionsSetup>());

            services.AddSingleton<IAuthorizationMiddlewareResultHandler, AuthorizationMiddlewareResultHandler>();
            services.AddSingleton<IAuthorizationHandler, AntiforgeryTokenAuthorizationHandler>();
            // The authorization service invokes every registered IAuthorizationHandler on each
            // policy evaluation, so these run alongside the built-in handlers.
            services.AddSingleton<IAuthorizationHandler, GuestAccountAllowedMethodsAuthorizationHandler>();

            // A request passes the default policy only if all three requirements succeed. For
            // guest accounts, GET and HEAD are the methods passed as allowed.
            services.AddAuthorization(options =>
            {
                // Anything that is not AllowAnonymous requires an authenticated user
                options.DefaultPolicy = new AuthorizationPolicyBuilder()
                                        .RequireAuthenticatedUser()
                                        .AddRequirements(new AntiforgeryTokenHasBeenProvidedRequirement())
                                        .AddRequirements(new GuestAccountAllowedMethodsRequirement(new[] { HttpMethods.Get, HttpMethods.Head }))
                                        .Build();

                // The three named policies only require an authenticated user. Unlike the default
                // policy, they add no antiforgery or guest-method requirement.
                options.AddPolicy(SerilogIngestAuthPolicy, builder =>
                {
                    builder.RequireAuthenticatedUser().Build();
                });
                options.AddPolicy(OpenTelemetryAuthPolicy, builder =>
                {
                    builder.RequireAuthenticatedUser().Build();
                });
                options.AddPolicy(OpenTelemetryIngestAuthPolicy, builder =>
                {
                    builder.RequireAuthenticatedUser().Build();
                });
            });

            // This raises only the multipart form-reading limit. Server-level request body limits
            // are configured separately and still apply.
            services.Configure<FormOptions>(options =>
            {
                // This instructs the AspNet server not to apply its limit when reading the entire body
                // It is safe for any subsequent code to read the body of the request with knowledge
                // that is can read the full contents.
                options.MultipartBodyLengthLimit = long.MaxValue;
            });
        }

        /// <summary>
        /// GetCustomAttribute also finds an ApiControllerAttribute inherited from a base class, so
        /// such controllers stay. An attribute declared only at assembly level is not seen, and
        /// those controllers are removed.
        /// </summary>
        class RemoveNonApiControllersConvention : IApplicationModelConvention
        {
            public void Apply(ApplicationModel application)
            {
                // Remove all controllers which don't have ApiControllerAttribute on them
                // because for some reason we have many conventional, non Api controllers bundled with Octopus
                foreach (var controllerModel in application.Controllers.Where(model =>
                                                                  model.ControllerType.GetCustomAttribute<ApiControllerAttribute>() == null)
                                                              .ToList())
                {
                    // The ToList above takes a snapshot first; removing items from
                    // application.Controllers while enumerating it directly would throw.
                    application.Controllers.Remove(controllerModel);
                }
            }
        }
    }
}
