/*
 * Starts and stops an embedded ASP.NET Core host and reports its lifecycle through the web server
 * status provider. Start reads listen prefixes from configuration, falling back to localhost:8050.
 * It then picks a web server kind, builds a generic host whose service provider is an Autofac
 * child scope of the application container, and starts it. Building the host registers
 * request-scoped dependencies in that child scope, runs service contributors, and installs a
 * feature-toggle API convention and an extensibility controller feature provider. Started and
 * Stopping only update status and log; Stop shuts the host down if Start built one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Net.Http.Headers;
using NLog.Web;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.AutomationContexts;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Extensibility.Web.Api;
using CalvaDor.Infrastructure.OpenTelemetry;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Infrastructure.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.Core.WebPortal;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.FeatureToggles;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Controllers.LegacyExtensibility;
using CalvaDor.Web.Hosting;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Util;
using Serilog;
using Serilog.Extensions.Logging;

namespace CalvaDor.Web
{
    public class WebServerInitializer : IWebServerInitializer
    {
        /// <summary>
        /// Logged word for word by Started once the server state becomes Active.
        /// </summary>
        public const string WebServerIsReadyToProcessRequestsLogMessage = "Web server is ready to process requests.";
        
        readonly IWebServerSelector webServerSelector;
        readonly IEnumerable<IContributeToWebServices> webServiceContributors;
        readonly IEnumerable<InstanceFeatureToggle> instanceFeatureToggles;
        readonly IEnumerable<OctopusFeatureToggle> octopusFeatureToggles;
        readonly INodeWebPortalConfigurationStore configuration;
        readonly IWebServerStatusProvider webServerStatusProvider;
        readonly ILogger logger;
        /// <summary>
        /// Parent of the host's child lifetime scope; also resolves the keyed web host builder and
        /// the extensibility controller feature provider.
        /// </summary>
        readonly ILifetimeScope container;

        public WebServerInitializer(INodeWebPortalConfigurationStore configuration,
            IWebServerStatusProvider webServerStatusProvider,
            ILogger logger,
            ILifetimeScope container,
            IWebServerSelector webServerSelector,
            IEnumerable<IContributeToWebServices> webServiceContributors,
            IEnumerable<InstanceFeatureToggle> instanceFeatureToggles,
            IEnumerable<OctopusFeatureToggle> octopusFeatureToggles)
        {
            this.webServerSelector = webServerSelector;
            this.webServiceContributors = webServiceContributors;
            this.instanceFeatureToggles = instanceFeatureToggles;
            this.octopusFeatureToggles = octopusFeatureToggles;
            this.configuration = configuration;
            this.webServerStatusProvider = webServerStatusProvider;
            this.logger = logger;
            this.container = container;
        }

        /// <summary>
        /// Null until Start has built the host; Stop returns at once while it is null.
        /// </summary>
        public IHost? Host { get; private set; }

        public async Task Start(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Startup.StartActivity("WebServerInitializer.Start");

            // Prefixes are parsed before the status changes, so a malformed prefix throws
            // UriFormatException and Start exits before the state becomes Starting.
            var listenPrefixes = GetListenPrefixes();

            webServerStatusProvider.State = OctopusWebServerState.Starting;
            webServerStatusProvider.StatusMessage = "Starting...";

            var urls = listenPrefixes.Select(prefix =>
                $"{prefix.Scheme}://{prefix.Host}:{prefix.Port}{prefix.PathAndQuery}"
            ).ToArray();
            
            var webServer = webServerSelector.GetWebServer();
            // Used only as the name in the log message.
            var listenerName = webServer.ToString();

            logger.Information("Starting {ListenerName} HTTP Listener on {WebServerUrls}", listenerName, urls.ReadableJoin("and"));
            
            // The token passed to StartAsync covers only startup; Stop later calls StopAsync
            // without one.
            Host = ConfigureWebHost(listenPrefixes, webServer).Build();
            await Host.StartAsync(cancellationToken);

            logger.Information("Listening for HTTP requests on: {WebServerUrls}", urls);
        }

        /// <summary>
        /// Changes only status and log; the host keeps running until Stop is called.
        /// </summary>
        public void Stopping(string message)
        {
            webServerStatusProvider.State = OctopusWebServerState.Stopping;
            webServerStatusProvider.StatusMessage = message;
            logger.Information(message);
        }

        /// <summary>
        /// Start leaves the state at Starting; this is where it becomes Active.
        /// </summary>
        public void Started()
        {
            webServerStatusProvider.State = OctopusWebServerState.Active;
            logger.Information(WebServerIsReadyToProcessRequestsLogMessage);
        }

        public void Stop()
        {
            if (Host == null)
                return;

            using var activity = ActivitySources.Startup.StartActivity("WebServerInitializer.Stop");
            logger.Information("Shutting down the embedded web server.");

            try
            {
                // Blocks until the host stops. If StopAsync throws, Dispose is skipped, the error
                // is logged as a warning and the success message is not written.
                Host.StopAsync().GetAwaiter().GetResult();
                Host.Dispose();
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Error stopping web host lifetimes.");
                return;
            }

            logger.Information("Embedded web server stopped.");
        }

        public IHostBuilder ConfigureWebHost(Uri[] prefixes, WebServer webServer)
        {
            // The builder is registered under the WebServer value as key; Autofac throws if no
            // builder is registered for the selected kind.
            var webHostBuilder = container.ResolveKeyed<IOctopusWebHostBuilder>(webServer);

            // The child scope receives RegisterWebPipelineDependencies, so request-scoped
            // registrations stay out of the parent container while parent services remain
            // resolvable.
            return new HostBuilder()
                    .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container, RegisterWebPipelineDependencies)) // Note: ServiceConfigurationAdapter - https://github.com/autofac/Autofac.Extensions.DependencyInjection/blob/develop/src/Autofac.Extensions.DependencyInjection/README.md#service-conventions
                    .UseNLog()
                    .UseSerilog()
                    .UseNoopLifetime()
                    .ConfigureWebHost(webBuilder =>
                    {
                        // The keyed builder configures the server and binds it to the prefixes
                        // before Startup and the extra services are added.
                        webHostBuilder.BuildHost(webBuilder, prefixes);

                        webBuilder.UseStartup<Startup>()
                            .ConfigureServices(ConfigureAdditionalServices);
                    });
        }

        void ConfigureAdditionalServices(IServiceCollection services)
        {
            // Each contributor adds its services to the host's collection before controllers and
            // MVC are registered below.
            foreach (var contributeToWebServices in webServiceContributors)
            {
                contributeToWebServices.ContributeTo(services);
            }

            // https://github.com/open-telemetry/opentelemetry-dotnet-instrumentation/blob/main/docs/manual-instrumentation.md#disable-the-inbound-context-propagation
            DisableInboundContextPropagator.ConfigureServices(services);

            // One convention applies to the whole application, using both instance and product
            // feature toggle sets.
            services
                .AddControllers(options =>
                {
                    //
                    // Nancy modules are bundled along with their dependencies. This would mean,
                    // among other things, that we would not be able to change routes that
                    // disabled feature toggles depend on, since our conventions are based on
                    // extracting information from our routes.. To avoid all this complication,
                    // feature toggle conventions are conventions to be applied to the whole application,
                    // rather than being passed from module to module.
                    //
                    options.Conventions.Add(new HideDisabledFeatureTogglesFromApiConvention(instanceFeatureToggles, octopusFeatureToggles));
                });

            services
                // These are all the dependencies needed for MVC
                // If you get missing dependencies while switching controllers, this might be due to a missing call to AddMvcCore
                .AddMvcCore()
                .ConfigureApplicationPartManager(m =>
                {
                    // Resolved from the parent container while the host is configured, adding
                    // extensibility controllers to those MVC discovers.
                    m.FeatureProviders.Add(container.Resolve<ExtensibilityControllerFeatureProvider>());
                });
        }

        static void RegisterWebPipelineDependencies(ContainerBuilder builder)
        {
            // Joins the request's display URL and trace identifier with a space. Resolving it with
            // no current HttpContext dereferences null, so it only works inside a request scope.
            builder.Register(componentContext => new CorrelationId(componentContext.Resolve<IHttpContextAccessor>().HttpContext.Request.GetDisplayUrl() + " " + componentContext.Resolve<IHttpContextAccessor>().HttpContext.TraceIdentifier)).InstancePerLifetimeScope();

            // With the Autofac integration each request runs in its own lifetime scope, so these
            // instances are shared within one request.
            builder.RegisterType<ApiAutomationContext>().As<IAutomationContext>().InstancePerLifetimeScope();
            builder.RegisterType<RequestMethod>().InstancePerLifetimeScope();
            builder.RegisterType<RequestUrlProvider>().As<IRequestUrlProvider>().InstancePerLifetimeScope();
            builder.RegisterType<PerRequestOctopusPrincipalProvider>().As<IOctopusPrincipalProvider>().InstancePerLifetimeScope();
            builder.RegisterType<UserSessionIdProvider>().As<IUserSessionIdProvider>().InstancePerLifetimeScope();
            builder.RegisterType<RequestQueryStringDataProvider>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<RequestParametersProvider>().AsSelf().InstancePerLifetimeScope();

            // Provides spaces from the injected route
            builder.Register(c => {
                // Endpoint metadata only carries the action descriptor after routing has picked an
                // endpoint; elsewhere the cast yields null.
                var controllerActionDescriptor =
                    c.Resolve<IHttpContextAccessor>().HttpContext?.GetEndpoint()?.Metadata.GetMetadata<ActionDescriptor>()
                        as ControllerActionDescriptor;
                if (controllerActionDescriptor is null)
                    throw new Exception($"Type '{typeof(SpacePartitionsDefinition).FullName}' can only be resolved from within a request context.");

                // Read from the controller type, not the action; its RouteScoping value is the key
                // that chooses the partitions factory.
                var attribute = controllerActionDescriptor.ControllerTypeInfo.AsType().GetCustomAttribute<RouteScopingAttribute>();
                if (attribute is null)
                    throw new Exception($"Controller '{controllerActionDescriptor.ControllerName}' must be decorated with a {nameof(RouteScopingAttribute)}.");
                return c.ResolveKeyed<ISpacePartitionsDefinitionFactory>(attribute.RouteScoping).CreateDefinition();
                }
            ).As<SpacePartitionsDefinition>().OnActivated(x =>
            {
                // Runs once per scope on activation and tags the current activity with the space
                // ids joined by ", ", e.g. Spaces-1 and Spaces-2 become "Spaces-1, Spaces-2".
                System.Diagnostics.Activity.Current?
                    .SetTag("octopus.space.id", string.Join(", ", x.Instance.SpecificSpaceIds)); // So in asp.net, this is set on the server span
            }).InstancePerLifetimeScope();
            builder.Register<IOctopusPrincipalInternal>(c => {
                // A user that does not implement the interface casts to null, fails the check
                // below and falls through to the factory.
                var contextPrincipal = c.Resolve<IHttpContextAccessor>().HttpContext.User as IOctopusPrincipalInternal;
                // Only an authenticated principal from the request is used as is.
                if (contextPrincipal is IIdentity { IsAuthenticated: true }) return contextPrincipal;
                // Otherwise the principal comes from the unscoped factory's AuthProcessor.
                return c.Resolve<Octopus.Core.Security.IUnScopedPrincipalFactory>().AuthProcessor();
            }).As<IOctopusPrincipalInternal>().InstancePerLifetimeScope();
            
            // Storage registrations also go into the child scope, alongside the request
            // dependencies.
            builder.RegisterModule<ServerStorageModule>();
        }
        
        Uri[] GetListenPrefixes()
        {
            var prefixes = configuration.GetListenPrefixes();

            var listenPrefixes = new List<Uri>();

            // Entries are trimmed and blank ones dropped, so a list of only whitespace yields no
            // prefixes and falls back to the default below.
            if (prefixes.Any())
            {
                foreach (var val in
                         prefixes
                             .Select(v => v.Trim())
                             .Where(v => v.Length > 0)
                             .ToArray()
                        )
                {
                    logger.Debug("Adding listen prefix: {ListenPrefix}", val);

                    try
                    {
                        var url = val.TrimEnd(new char[] { '/' }) + "/";
                        var url2 = new Uri(url, UriKind.Absolute);
                        listenPrefixes.Add(url2);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Unable to parse listen prefix.");
                        // Rethrown with the raw value and the parser's message, wrapping the
                        // original exception; this aborts Start.
                        throw new UriFormatException("Unable to parse listen prefix '" + val + "': " + ex.Message, ex);
                    }
                }
            }

            // Reached when configuration gives no prefixes or only blank ones.
            if (listenPrefixes.Count == 0)
            {
                logger.Debug("No HTTP listen prefixes were provided; defaulting to {ListenPrefix}", "http://localhost:8050/");
                listenPrefixes.Add(new Uri("http://localhost:8050/", UriKind.Absolute));
            }

            return listenPrefixes.ToArray();
        }
    }
}
