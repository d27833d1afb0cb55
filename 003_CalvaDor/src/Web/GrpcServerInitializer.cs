/*
 * Runs an embedded gRPC server in its own generic host. Start builds the host, whose services come
 * from an Autofac child scope of the server container plus per-request registrations. It
 * configures Kestrel for HTTP/2 on the configured port, with TLS from the cached gRPC certificate
 * unless the insecure listener is on, and then starts the host. GrpcStartup wires authentication
 * with a require-authenticated fallback policy, interceptors, health checks and the gRPC services,
 * and it records the bound port in ServerRuntimeNetworkInformation. Failures inside Start are
 * logged as warnings rather than thrown, and Stop does nothing until a host has been built.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Users;
using Octopus.Core.Properties;
using Octopus.Core.Security;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Grpc.ArgoCDGateway.Services;
using CalvaDor.Grpc.Authentication;
using CalvaDor.Infrastructure.OpenTelemetry;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Observability.Authorization;
using CalvaDor.Observability.Services;
using CalvaDor.Web.Grpc;
using CalvaDor.Web.Hosting;
using CalvaDor.Web.Middleware;
using Serilog;

namespace CalvaDor.Web
{
    public class GrpcServerInitializer : IGrpcServerInitializer
    {
        readonly ILifetimeScope container;
        readonly Communications.CertificateLookupCache lookupCache;
        readonly ILogger logger;
        readonly ICommunicationsConfiguration configuration;

        /// <summary>
        /// Kestrel sends an HTTP/2 ping after 30 seconds without traffic on a connection and closes
        /// it if no acknowledgement arrives within one minute.
        /// </summary>
        static readonly TimeSpan KeepAlivePingDelay = TimeSpan.FromSeconds(30);
        static readonly TimeSpan KeepAlivePingTimeout = TimeSpan.FromMinutes(1);

        public GrpcServerInitializer(ILifetimeScope container, 
            Communications.CertificateLookupCache lookupCache, 
            ILogger logger, 
            ICommunicationsConfiguration configuration)
        {
            this.container = container;
            this.lookupCache = lookupCache;
            this.logger = logger;
            this.configuration = configuration;
        }

        /// <summary>
        /// Stays null until Start has built the host, and also stays null if Build throws, which is
        /// the case Stop checks for.
        /// </summary>
        public IHost Host { get; private set; }

        public async Task Start(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Startup.StartActivity("GrpcServerInitializer.Start");
            
            // Every failure is logged and swallowed, so the rest of the server keeps running
            // without gRPC; if StartAsync fails, Host is already set but not started. IOException
            // is reported as the port already being in use.
            try
            {
                Host = ConfigureWebHost().Build();
                
                // The certificate thumbprint is read only on the HTTPS branch, matching BuildHost,
                // which uses the certificate only when the insecure listener is off.
                if (configuration.GrpcServicesInsecureListener)
                    logger.Information("Starting the embedded gRPC server on port {Port}, listening on HTTP", configuration.GrpcServicesPort); 
                else
                    logger.Information("Starting the embedded gRPC server on port {Port}, listening on HTTPS with certificate thumbprint {ServerThumbprint}",
                                       configuration.GrpcServicesPort, lookupCache.GrpcCertificate.Thumbprint);
                
                await Host.StartAsync(cancellationToken);
            }
            catch (IOException ex)
            {
                logger.Warning(ex,"gRPC server failed to start due to port: {Port} already being in use. See https://links.example/kubernetes-monitor-installation-help for instructions on how to change the port", configuration.GrpcServicesPort);
            }
            catch (NotSupportedException ex)
            {
                logger.Warning("gRPC is not supported on this platform: {Message}", ex.Message);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to start gRPC server, certain features will not work until the gRPC server is available");
            }

        }

        public async Task Stop(CancellationToken cancellationToken)
        {
            if (Host == null)
                return;

            logger.Information("Shutting down the embedded gRPC server");

            // StopAsync runs before Dispose so that in-flight requests can finish within the
            // caller's cancellation token.
            await Host.StopAsync(cancellationToken);
            Host.Dispose();
        }
        
        void BuildHost(IWebHostBuilder builder)
        {
            builder.UseKestrel(options =>
            {
                options.Limits.Http2.KeepAlivePingDelay = KeepAlivePingDelay;
                options.Limits.Http2.KeepAlivePingTimeout = KeepAlivePingTimeout;

                //The maximum gRPC response size (HTTP 2 data frame length) is 16 Mb. See https://datatracker.ietf.org/doc/html/rfc7540#section-6.5.2 for details
                const int heuristicOverhead = 10;

                // Without the environment variable, both HTTP/2 flow-control windows are 1024 *
                // 1024 + 10 = 1,048,586 bytes, one MiB plus the overhead constant.
                options.Limits.Http2.InitialConnectionWindowSize = EnvironmentVariables.TryGetOrDefault("OCTOPUS_Grpc_InitialConnectionWindowSize",
                                                                                                        1024 * 1024 + heuristicOverhead);
                options.Limits.Http2.InitialStreamWindowSize = EnvironmentVariables.TryGetOrDefault("OCTOPUS_Grpc_InitialStreamWindowSize",
                                                                                                    1024 * 1024 + heuristicOverhead);
                
                var grpcCert = lookupCache.GrpcCertificate;
                var useInsecureListener = configuration.GrpcServicesInsecureListener;
                
                // ListenAnyIP binds the port on every interface and only HTTP/2 is offered, so
                // with the insecure listener clients must speak HTTP/2 without TLS.
                options.ListenAnyIP(configuration.GrpcServicesPort, listenOptions =>
                {
                    listenOptions.Protocols = HttpProtocols.Http2;
                    if (!useInsecureListener)
                    {
                        listenOptions.UseHttps(grpcCert);
                    }
                });
            });
        }

        IHostBuilder ConfigureWebHost()
        {
            // The host's service provider is a child lifetime scope of the server container, so
            // gRPC code resolves the server's registrations as well as those added by
            // RegisterGrpcPipelineDependencies.
            return new HostBuilder()
                .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container, RegisterGrpcPipelineDependencies))
                .UseSerilog(logger)
                .UseNoopLifetime()
                .ConfigureWebHost((webBuilder) =>
                {
                    BuildHost(webBuilder);
                    webBuilder.UseStartup<GrpcStartup>()
                        .ConfigureServices(ConfigureAdditionalServices);
                });
        }

        static void ConfigureAdditionalServices(IServiceCollection services)
        {
            // Don't propagate with the built-in context propagator because all spans we make are always root spans.
            // Make sure this is called after UseStartup() as this uses IPostConfigureOptions to place it after OpenTelemetry is registered.
            DisableInboundContextPropagator.ConfigureServices(services);
        }

        /// <summary>
        /// These registrations are per scope and read the current HTTP context, so each request
        /// scope builds its own correlation id and principal.
        /// </summary>
        static void RegisterGrpcPipelineDependencies(ContainerBuilder builder)
        {
            builder.Register(componentContext =>
                   {
                       var httpContext = componentContext.Resolve<IHttpContextAccessor>().HttpContext;
                       // Outside a request, the id is a random GUID in N format (32 hex digits, no
                       // hyphens); inside a request, it joins the full request URL and the trace
                       // identifier with a space.
                       if (httpContext == null) return new CorrelationId(Guid.NewGuid().ToString("N"));
                       return new CorrelationId($"{httpContext.Request.GetDisplayUrl()} {httpContext.TraceIdentifier}");
                   })
                   .InstancePerLifetimeScope();

            builder.RegisterType<GrpcClientAuthenticationValidator>().As<IGrpcClientAuthenticationValidator>().InstancePerRootLifetimeScope();

            builder.Register(c =>
                   {
                       // The as cast yields null when the user is not a GrpcClientPrincipal, and
                       // the property pattern is false for null. Both that case and an
                       // unauthenticated principal therefore get GrpcClientAuthProcessor.
                       var grpcClientPrincipal = c.Resolve<IHttpContextAccessor>().HttpContext?.User as GrpcClientPrincipal;
                       if (grpcClientPrincipal is { IsAuthenticated: true })
                           return c.Resolve<IUnScopedPrincipalFactory>().GrpcClient(grpcClientPrincipal.Permissions);
                       // FallbackPolicy is the only thing that can trigger this, which means GrpcClientAuthenticationHandler must have returned Fail.
                       return c.Resolve<IUnScopedPrincipalFactory>().GrpcClientAuthProcessor();
                   })
                   .As<IOctopusPrincipalInternal>()
                   .InstancePerLifetimeScope();
            
            builder.Register(c => Core.Spaces.SpacePartitionsDefinition.AllPartitions())
                .As<Core.Spaces.SpacePartitionsDefinition>()
                .InstancePerLifetimeScope();
        }
    }

    public class GrpcStartup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            
            services.AddAuthentication()
                    .AddScheme<AuthenticationSchemeOptions, GrpcClientAuthenticationHandler>("GrpcClientAuthenticationToken", _ => { });
            
            // The fallback policy applies to every endpoint without authorization metadata of its
            // own. As a result, the mapped gRPC services require a user authenticated by the
            // GrpcClientAuthenticationToken scheme unless they are marked AllowAnonymous.
            services
                .AddAuthorizationBuilder()
                .SetFallbackPolicy(
                    new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
                                 .RequireAuthenticatedUser()
                                 .Build());

            // Interceptors run in the order they are added, starting with the rate-limit
            // interceptor. Without the environment variable, the receive limit is 20 * 1024 * 1024
            // = 20,971,520 bytes.
            services.AddGrpc(options =>
                    {
                        options.Interceptors.Add<MessagePerConnectionRateLimitInterceptor>();
                        options.Interceptors.Add<GrpcMessageMetricsInterceptor>();
                        options.Interceptors.Add<UnitOfWorkInterceptor>();
                        options.Interceptors.Add<MachineAssociationValidationInterceptor>();
                        // Mac clients and maybe others have a limit on 4MB.
                        // The OCTOPUS_Grpc_MaxReceiveMessageSizeBytes allows people to configure the max grpc size limit.
                        options.MaxReceiveMessageSize = EnvironmentVariables.TryGetOrDefault("OCTOPUS_Grpc_MaxReceiveMessageSizeBytes", 20 * 1024 * 1024);
                    });

            services.AddSingleton<ChannelRateLimiter>();
            
            // https://learn.microsoft.com/en-us/aspnet/core/grpc/diagnostics?view=aspnetcore-8.0
            services.AddGrpcReflection();
            
            services.AddGrpcHealthChecks()
                    .AddCheck<GrpcHealthCheck>("gRPC");
        }

        public void Configure(
            IApplicationBuilder app,
            IHostApplicationLifetime appLifetime)
        {
            appLifetime.ApplicationStarted.Register(() =>
            {
                var serverAddressesFeature = app.ServerFeatures.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();

                if (serverAddressesFeature == null) return;

                var serverRuntimeNetworkInformation = app.ApplicationServices.GetRequiredService<ServerRuntimeNetworkInformation>();
                var port = int.Parse(serverAddressesFeature.Addresses.First().Split(':').Last());
                serverRuntimeNetworkInformation.SetListeningGrpcPort(port);
            });
            
            // Authentication and authorization sit between UseRouting and UseEndpoints so that
            // they can see each endpoint's metadata, such as AllowAnonymous.
            app.UseMiddleware<GrpcServerStatusMiddleware>()
                .UseMiddleware<CorrelationIdMiddleware>()
                .UseMiddleware<RequestLoggingMiddleware>()
                .UseRouting()
                .UseAuthentication()
                .UseAuthorization()
                .UseEndpoints(endpoints =>
                {
                    // Reflection is mapped only in development, and like the health check it
                    // bypasses the fallback policy; the services mapped below all require
                    // authentication.
                    if (OctopusApplication.IsInDevelopment)
                        endpoints.MapGrpcReflectionService().AllowAnonymous();

                    endpoints.MapGrpcHealthChecksService().AllowAnonymous();
                    endpoints.MapGrpcService<LiveStatusService>();
                    endpoints.MapGrpcService<CommandsService>();
                    endpoints.MapGrpcService<FetchContainerLogsService>();
                    endpoints.MapGrpcService<FetchEventsService>();
                    
                    endpoints.MapArgoCDGatewayGrpcServices();
                });
        }
    }
}
