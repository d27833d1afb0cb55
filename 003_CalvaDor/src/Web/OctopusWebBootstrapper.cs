/*
 * Hosts the Nancy web front end on an Autofac lifetime scope: it serves embedded static content,
 * registers per-request services, and builds the request pipeline. ConfigureConventions first adds
 * a convention that filters HTTP methods, redirects to HTTPS and rewrites a few well-known paths,
 * and then adds the embedded-resource mappings. ConfigureRequestContainer fills each request
 * scope, and RequestStartup resolves services from that scope into closures for authentication,
 * response decoration, logging and error handling. The public State and StatusMessage properties
 * are read on every request, so setting them elsewhere switches all requests to 503 responses
 * while the server is initializing or stopping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Autofac;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Bootstrappers.Autofac;
using Nancy.Conventions;
using Nancy.Cryptography;
using Nancy.Diagnostics;
using Nancy.Responses;
using Nancy.Security;
using Nevermore;
using Octopus.Core;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Core.WebPortal;
using Octopus.CoreUtilities;
using Octopus.Diagnostics;
using CalvaDor.AutomationContexts;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Content;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Web.Api.GlobalRules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Web.Infrastructure.Diagnostics;
using CalvaDor.Web.Infrastructure.Errors;
using CalvaDor.Web.Infrastructure.Headers;
using CalvaDor.Web.Infrastructure.Json;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Configuration;
using Octopus.Shared.Diagnostics;
using Octopus.Versioning.Semver;
using ILog = Octopus.Diagnostics.ILog;

namespace CalvaDor.Web
{
    public class OctopusWebBootstrapper : AutofacNancyBootstrapper, IPortalBootstrapper
    {
        /// <summary>
        /// The after-request client check compares against this value. OctopusClient requests that
        /// report a lower version cause a warning to be logged; the response itself is unchanged.
        /// </summary>
        static readonly SemanticVersion MinimumClientVersion = new SemanticVersion("4.43.0");

        /// <summary>
        /// This is the application scope. GetApplicationContainer returns it, and the master key
        /// used for cryptography is resolved from it.
        /// </summary>
        readonly ILifetimeScope container;
        /// <summary>
        /// The configuration is only read through .Value at the point of use, so it is not built
        /// when the bootstrapper is constructed.
        /// </summary>
        readonly Lazy<IWebConfigurationMemento> webConfiguration;
        readonly Lazy<ILoggingConfiguration> loggingConfiguration;
        readonly IEnumerable<IContributesStaticContentFolders> staticContentFoldersContributors;
        private readonly IResponseHeadersDecorator responseHeadersDecorator;
        private readonly IHandleRedirectingToHttps httpsRedirector;
        private readonly ILog log = Log.Octopus();
        /// <summary>
        /// The first static content convention checks the request method against this list,
        /// matching case exactly, and returns 405 for any method not listed.
        /// </summary>
        private readonly string[] whiteListedHttpMethods = new[] {"OPTIONS", "GET", "POST", "PUT", "DELETE", "HEAD"};

        public OctopusWebBootstrapper(ILifetimeScope container, Lazy<IWebConfigurationMemento> webConfiguration, Lazy<ILoggingConfiguration> loggingConfiguration, IEnumerable<IContributesStaticContentFolders> staticContentFoldersContributors, IResponseHeadersDecorator responseHeadersDecorator, IHandleRedirectingToHttps httpsRedirector)
        {
            this.container = container;
            this.webConfiguration = webConfiguration;
            this.loggingConfiguration = loggingConfiguration;
            this.staticContentFoldersContributors = staticContentFoldersContributors;
            this.responseHeadersDecorator = responseHeadersDecorator;
            this.httpsRedirector = httpsRedirector;
        }

        public OctopusWebServerState State { get; set; }
        public string StatusMessage { get; set; }

        /// <summary>
        /// Each read of this property resolves IMasterKey again and builds Nancy's cryptography
        /// settings from that key.
        /// </summary>
        protected override CryptographyConfiguration CryptographyConfiguration => OctopusCryptographyConfig.GetDefault(container.Resolve<IMasterKey>().MasterKey);

        /// <summary>
        /// Returning null stops Nancy from serving its built-in favicon.
        /// </summary>
        protected override byte[] FavIcon => null;

        /// <summary>
        /// ErrorStatusCodeHandler becomes the only status code handler, replacing Nancy's defaults.
        /// The serializer list is emptied so that DoNotUseJsonNetSerializer is the only serializer,
        /// and LazyRouteResolver takes the place of the default route resolver.
        /// </summary>
        protected override NancyInternalConfiguration InternalConfiguration
        {
            get
            {
                return NancyInternalConfiguration.WithOverrides(builder =>
                {
                    builder.StatusCodeHandlers = new List<Type>
                    {
                        typeof(ErrorStatusCodeHandler),
                    };
                    builder.Serializers.Clear();
                    builder.Serializers.Add(typeof(DoNotUseJsonNetSerializer));
                    builder.RouteResolver = typeof(LazyRouteResolver);
                });
            }
        }

        protected override ILifetimeScope GetApplicationContainer()
        {
            return container;
        }

        /// <summary>
        /// The module is resolved from the scope that Nancy passes in. An OctopusNancyModule is
        /// also given that same scope through LifetimeScope, while other modules are returned
        /// unchanged. The cast throws if the resolved object is not an INancyModule.
        /// </summary>
        protected override INancyModule GetModule(ILifetimeScope container, Type moduleType)
        {
            var module = container.Resolve(moduleType);

            if (module is OctopusNancyModule octopusModule)
                octopusModule.LifetimeScope = container;
            return (INancyModule)module;
        }

        protected override void ConfigureConventions(NancyConventions nancyConventions)
        {
            base.ConfigureConventions(nancyConventions);

            // Embedded resources are looked up under this assembly's namespace plus ".Static".
            var rootNamespaceOfResourceFiles = typeof(OctopusWebBootstrapper).Namespace + ".Static";
            var contentAssembly = typeof(OctopusWebBootstrapper).Assembly;

            // Conventions run in the order they are added, so this one decides before any file
            // mapping does. Returning null hands the request on to the next convention.
            nancyConventions.StaticContentsConventions.Add((bootstrapperContext, uriContent) =>
            {
                // Create a white list of allowed http methods that are used when hosting html sites
                if (!whiteListedHttpMethods.Contains(bootstrapperContext.Request.Method))
                {
                    // Return a 405 'Method Not Allowed'
                    return new Response { StatusCode = HttpStatusCode.MethodNotAllowed };
                }

                // redirect to https if required
                if (httpsRedirector.ShouldRedirectToHttps(webConfiguration.Value, bootstrapperContext.Request.Url))
                    return httpsRedirector.RedirectToHttps(webConfiguration.Value, bootstrapperContext.Request);

                // Trace with BasePath "/octopus": "/octopus/app".Trim('/') gives "octopus/app",
                // and the prefixed slash makes "/octopus/app". With an empty base path the result
                // is "/app".
                if (bootstrapperContext.Request.Path == "/")
                    return new RedirectResponse("/" + $"{bootstrapperContext.Request.Url.BasePath}/app".Trim('/'), RedirectResponse.RedirectType.SeeOther);

                // For /app/, only GET is redirected to the SPA path built the same way as for the
                // root; any other method gets 405.
                if (bootstrapperContext.Request.Path == "/app/")
                {
                    if (bootstrapperContext.Request.Method != "GET")
                        return new Response { StatusCode = HttpStatusCode.MethodNotAllowed };
                    // If they're at /app/, the SPA is hosted incorrectly and assets aren't being resolved, so let's reroute the request
                    return new RedirectResponse("/" + $"{bootstrapperContext.Request.Url.BasePath}/app".Trim('/'), RedirectResponse.RedirectType.SeeOther);
                }

                // Both forms of the Swagger UI root are redirected to its index page under the
                // request's base path.
                if (bootstrapperContext.Request.Path == "/swaggerui/" || bootstrapperContext.Request.Path == "/swaggerui")
                    return new RedirectResponse(bootstrapperContext.Request.Url.BasePath + "/swaggerui/index.html");

                return null;
            });

            // Well known directory handling goes first
            var embeddedResourceStaticContentConvention = EmbeddedStaticContentConventionBuilder.MapVirtualDirectory("", rootNamespaceOfResourceFiles, contentAssembly);
            // The root virtual directory is mapped to the Static namespace. It is wrapped by
            // OctopusResponseDecorator.StaticContent so that these responses go through the
            // headers decorator with the current web configuration.
            nancyConventions.StaticContentsConventions.Add(OctopusResponseDecorator.StaticContent(embeddedResourceStaticContentConvention, responseHeadersDecorator, webConfiguration.Value));

            // Main SPA worker file maps to /app/
            var mainAppStaticContent = EmbeddedStaticContentConventionBuilder.MapFile("/app", rootNamespaceOfResourceFiles + ".octopus.html", contentAssembly);
            // A request for /app is answered with the single embedded octopus.html resource.
            nancyConventions.StaticContentsConventions.Add(OctopusResponseDecorator.StaticContent(mainAppStaticContent, responseHeadersDecorator, webConfiguration.Value));

            // Everything else that we can grab
            foreach (var folder in staticContentFoldersContributors.SelectMany(p => p.GetStaticContentFolders()))
            {
                // The contributors are enumerated once, when the conventions are configured. Each
                // folder they return becomes its own decorated mapping, and these mappings come
                // after the built-in ones.
                var folderResponse = EmbeddedStaticContentConventionBuilder.MapVirtualDirectory(folder.VirtualDirectory, folder.Namespace, folder.Assembly);
                nancyConventions.StaticContentsConventions.Add(OctopusResponseDecorator.StaticContent(folderResponse, responseHeadersDecorator, webConfiguration.Value));
            }

            var swaggerContentRootNamespace = typeof(OctopusWebBootstrapper).Namespace + ".Swagger.UI";
            // The Swagger UI files come from a separate ".Swagger.UI" namespace in the same
            // assembly and are served under /swaggerui.
            var swaggerStaticContent = EmbeddedStaticContentConventionBuilder.MapVirtualDirectory("/swaggerui", swaggerContentRootNamespace, contentAssembly);
            nancyConventions.StaticContentsConventions.Add(OctopusResponseDecorator.StaticContent(swaggerStaticContent, responseHeadersDecorator, webConfiguration.Value));
        }

        protected override void ApplicationStartup(ILifetimeScope applicationContainer, IPipelines pipelines)
        {
            // Nancy's diagnostics and its CSRF hooks are switched off. The request pipeline
            // instead calls authCookieService.PerformAntiforgeryValidationIfRequired after
            // authentication.
            DiagnosticsHook.Disable(pipelines);
            Nancy.Security.Csrf.Disable(pipelines);

            // When request logging is on, RequestStarted is placed at the very start of
            // BeforeRequest. RequestFinished is called from both the OnError and the AfterRequest
            // hooks, so the request is also closed off when it fails.
            if (webConfiguration.Value.RequestLoggingEnabled)
            {
                var logger = new NancyRequestLogger(loggingConfiguration.Value.LogsDirectory);

                pipelines.BeforeRequest.AddItemToStartOfPipeline(ctx =>
                {
                    logger.RequestStarted(ctx);
                    return null;
                });
                pipelines.OnError.AddItemToStartOfPipeline((ctx, e) =>
                {
                    logger.RequestFinished(ctx);
                    // Returning null means this hook supplies no response, so the OnError hook
                    // added in RequestStartup still builds the error response.
                    return null;
                });
                pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
                {
                    logger.RequestFinished(ctx);
                });
            }

            if (webConfiguration.Value.RequestMetricLoggingEnabled)
            {
                // Metric recording is only attached to the pipelines when it is turned on in the
                // web configuration.
                MetricsReporter.RecordNancyMetrics(pipelines);
            }

            base.ApplicationStartup(container, pipelines);
        }

        protected override void ConfigureRequestContainer(ILifetimeScope requestScope, NancyContext context)
        {
            // Registrations are added to this request's own scope. SingleInstance registrations
            // made here are therefore shared within the request rather than across the whole
            // application.
            requestScope.Update(builder =>
            {
                // Make the incoming request available as a service
                builder.RegisterInstance(new CurrentRequest(context)).As<ICurrentRequest>();

                // Register the OctopusPrincipalProvider
                builder.RegisterType<OctopusPrincipalProvider>()
                    .As<IOctopusPrincipalProvider>()
                    .InstancePerLifetimeScope();

                builder.RegisterType<ApiAutomationContext>()
                    .As<IAutomationContext>()
                    .InstancePerLifetimeScope();

                // The id is the request URL, a space, and a 32-digit hex GUID with no hyphens. If
                // the request is null, the id starts with the space.
                builder.RegisterInstance(new CorrelationId($"{context.Request?.Url} {Guid.NewGuid():N}"));

                // The open generic lets any LazyDocumentList<T> be resolved, with one instance per
                // closed type in this request scope.
                builder.RegisterGeneric(typeof(LazyDocumentList<>))
                    .AsSelf()
                    .AsImplementedInterfaces()
                    .SingleInstance();

                builder.RegisterType<CanonicalActionNameMapper>()
                    .As<ICanonicalActionNameMapper>()
                    .SingleInstance();

                builder.RegisterInstance(new RequestParametersProvider(context));

                builder.RegisterInstance(new RequestQueryStringDataProvider(context));

                builder.RegisterType<RequestMethod>();

                builder.RegisterType<RequestUrlProvider>()
                    .As<IRequestUrlProvider>();

                // The transaction is only begun when it is first resolved. Delete and Update are
                // marked as retriable, and the transaction is tagged with the request's
                // correlation id. Every consumer in the request then shares that one transaction.
                builder.Register(c => c.Resolve<IOctopusRelationalStore>().BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, c.Resolve<CorrelationId>().Id))
                    .As<IOctopusRelationalTransaction>()
                    .SingleInstance();
            });
        }

        protected override void RequestStartup(ILifetimeScope requestContainer, IPipelines pipelines, NancyContext context)
        {
            // The stopwatch starts at request startup, so the time logged later also covers
            // authentication, the handler and the earlier after-request hooks.
            var watch = Stopwatch.StartNew();

            // These services are resolved once, before the hooks are added, so that each closure
            // below captures the instance belonging to this request.
            var correlationId = requestContainer.Resolve<CorrelationId>();
            var userAuthenticator = requestContainer.Resolve<IUserAuthenticator>();
            var authCookieService = requestContainer.Resolve<IAuthCookieService>();
            var authCache = requestContainer.Resolve<IWebAuthCache>();
            var automationContext = requestContainer.Resolve<IAutomationContext>();

            // The checks run in this order: HTTPS redirect, server state, an already-authenticated
            // shortcut, authentication, and antiforgery validation. Any non-null return ends the
            // request with that response.
            pipelines.BeforeRequest.AddItemToEndOfPipeline(nancyContext =>
            {
                log.Trace($"{nancyContext.Request.Method.PadRight(5, ' ')} {correlationId}");

                // redirect to https if required
                if (httpsRedirector.ShouldRedirectToHttps(webConfiguration.Value, nancyContext.Request.Url))
                    return httpsRedirector.RedirectToHttps(webConfiguration.Value, nancyContext.Request);

                // Initializing and Stopping both give 503 with the current StatusMessage; any
                // other state lets the request through.
                if (State == OctopusWebServerState.Initializing)
                    return ErrorResponse.FromMessage(HttpStatusCode.ServiceUnavailable, StatusMessage);

                if (State == OctopusWebServerState.Stopping)
                    return ErrorResponse.FromMessage(HttpStatusCode.ServiceUnavailable, StatusMessage);

                // If the OctopusPrincipal has already been authenticated we don't need to do so again.
                if (nancyContext.CurrentUser is IOctopusPrincipal)
                    return null;

                var authResult = userAuthenticator.AuthenticateRequest(nancyContext);
                if (authResult.RejectionResponse != null)
                    return authResult.RejectionResponse;

                // When no user is found, the request goes on without a principal, and antiforgery
                // validation is still called with a null user.
                if (authResult.User != null)
                {
                    var principal = authCache.GetPrincipalFor(authResult.User, authResult.SourceDescriptor);

                    nancyContext.CurrentUser = principal;
                    // The thread principal is also set here; a later after-request hook clears it.
                    Thread.CurrentPrincipal = principal;
                }

                authCookieService.PerformAntiforgeryValidationIfRequired(nancyContext, authResult.User, authResult.SourceDescriptor);

                return null;
            });
            
            // The warning is only logged for requests from the .NET client that have a user and
            // report a version below the minimum. The message gives the version when one was
            // detected.
            pipelines.AfterRequest.AddItemToEndOfPipeline(nancyContext =>
            {
                if (!automationContext.IsOctopusDotNetClient) return;
                if (nancyContext.CurrentUser == null) return;
                if (automationContext.OctopusDotNetClientVersion.Value >= MinimumClientVersion) return;

                var message = automationContext.OctopusDotNetClientVersion.Some()
                        ? $"Detected version {automationContext.OctopusDotNetClientVersion.Value} of the OctopusClient."
                        : $"Earlier version of OctopusClient detected.";
                log.Warn($"{message} For optimal use we recommend upgrading OctopusClient to at least version {MinimumClientVersion}, along with any Octopus build server extensions to their latest version. The request was performed by the user {nancyContext.CurrentUser.UserName} using {automationContext.RawUserAgent}.");
            });

            // After-request hooks run in the order they are added: dynamic content decoration,
            // then header decoration, compression, cookie refresh or revoke, timing log, and
            // finally clearing the principal.
            pipelines.AfterRequest.AddItemToEndOfPipeline(OctopusResponseDecorator.DynamicContent);

            pipelines.AfterRequest.AddItemToEndOfPipeline(nancyContext =>
            {
                responseHeadersDecorator.Decorate(context, context.Response, webConfiguration.Value); // I must decorate the context so static content will be decorated too
            });

            // Compression runs after the headers have been decorated, so it works on the finished
            // response.
            pipelines.AfterRequest.AddItemToEndOfPipeline(OctopusResponseDecorator.CompressIfPossible);

            pipelines.AfterRequest.AddItemToEndOfPipeline(authCookieService.RevokeOrRefreshAuthCookiesAsNecessary);

            // Logging
            pipelines.AfterRequest.AddItemToEndOfPipeline(nancyContext =>
            {
                watch.Stop();

                // For example, 1200 ms is logged as a warning and adds "total;dur=1200" as a
                // Server-Timing header, while exactly 1000 ms is logged as info.
                log.Write(watch.ElapsedMilliseconds > 1000 ? LogCategory.Warning : LogCategory.Info,
                          $"Request took {watch.ElapsedMilliseconds}ms: {nancyContext.Request.Method} {correlationId} {nancyContext.CurrentUser?.UserName}");
                context.Response.WithHeader("Server-Timing", $"total;dur={watch.ElapsedMilliseconds}");
            });

            pipelines.AfterRequest.AddItemToEndOfPipeline(nancyContext =>
            {
                // Clear the current principal
                if (Thread.CurrentPrincipal != null && Thread.CurrentPrincipal is IOctopusPrincipal)
                    Thread.CurrentPrincipal = null;
            });

            // The exception type only changes how it is logged. Not-found is logged as info,
            // security and unique-constraint errors as warnings, and everything else as an error.
            // Every exception is turned into an OctopusErrorResponse, which gets the same headers
            // and cookie revocation as a normal response before it is returned.
            pipelines.OnError.AddItemToEndOfPipeline((ctx, ex) =>
            {
                var currentUsername = OctopusPrincipal.IsEstablished ? OctopusPrincipal.Current.Username : "<anonymous>";

                if (ex is ResourceNotFoundException rnfe)
                {
                    log.Info($"{rnfe.Message} ({context.Request.Url})");
                    log.Trace(rnfe);
                }
                else if (ex is OctopusSecurityException se)
                {
                    log.Warn($"{se.Message} ({currentUsername} requesting {correlationId})");
                    log.Trace(se);
                }
                else if (ex is UniqueConstraintViolationException uce)
                {
                    log.Warn($"{uce.Message} ({correlationId})");
                    log.Trace(uce);
                }
                else
                {
                    log.Error(ex, $"Unhandled error on request: {correlationId} by {currentUsername} : {ex.Message}");
                }

                var errorResponse = OctopusErrorResponse.FromException(ex);
                responseHeadersDecorator.Decorate(ctx, errorResponse, webConfiguration.Value);
                authCookieService.RevokeAuthCookiesAsNecessary(ctx, errorResponse);
                return errorResponse;
            });

            // Global rules are added after all of the hooks above, and the base startup runs last.
            GlobalRuleConfiguration.AddGlobalRulesToPipelines(requestContainer, pipelines);

            base.RequestStartup(requestContainer, pipelines, context);
        }

        /// <summary>
        /// Leaving this empty skips Nancy's own registration of module types in the request scope.
        /// GetModule resolves modules from that scope, so they have to be resolvable there without
        /// this method.
        /// </summary>
        protected override void RegisterRequestContainerModules(ILifetimeScope container,
            IEnumerable<ModuleRegistration> moduleRegistrationTypes)
        {
            // noop
        }
    }
}
