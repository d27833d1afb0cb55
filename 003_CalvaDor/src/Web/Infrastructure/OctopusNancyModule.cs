/*
 * Provides a base for Nancy API modules. Derived modules register handlers through the Get, Put,
 * Post, Delete and Options builders, which call CaptureOperation to record each method and route.
 * When scoping is not System, a second copy of each route is recorded with a space id segment.
 * Routes turns these records into Nancy routes; on each request a route adds per-request
 * registrations to LifetimeScope, builds the response descriptor, resolves its responder from the
 * container, fills the responder's context and calls its Respond method. LifetimeScope must be set
 * before any request is handled, and the remaining members qualify URLs, read query values and
 * create descriptors.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using Autofac;
using Nancy;
using Nancy.Bootstrappers.Autofac;
using Nancy.Responses.Negotiation;
using Nancy.Routing;
using Nancy.Validation;
using Nancy.ViewEngines;
using Octopus.Data.Model;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.Data.Resources;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.RelationalStorage;
using CalvaDor.Spaces;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Spaces;
using CalvaDor.Web.Mapping;

namespace CalvaDor.Web.Infrastructure
{
    public abstract class OctopusNancyModule : INancyModule
    {
        /// <summary>
        /// Decides whether CaptureOperation adds space-prefixed routes, and is the key used to
        /// resolve the ISpacePartitionsDefinitionFactory on each request.
        /// </summary>
        readonly RouteScoping scoping;

        public virtual string ModulePath { get; } = "/api";

        /// <summary>
        /// Keyed by method, "+", and full route, compared without case, so "GET+/api/Users" and
        /// "get+/api/users" are the same key; Add throws ArgumentException if a module registers
        /// that pair twice.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, OperationDescription> operations =
            new(StringComparer.OrdinalIgnoreCase);

        protected OctopusNancyModule(RouteScoping scoping)
        {
            this.scoping = scoping;
            // Each builder is given CaptureOperation as its callback, so routes declared through
            // these builders end up in the operations dictionary; the builders exist before a
            // derived constructor runs.
            Get = new ConventionalRouteBuilder("GET", CaptureOperation);
            Put = new ConventionalRouteBuilder("PUT", CaptureOperation);
            Post = new ConventionalRouteBuilder("POST", CaptureOperation);
            Delete = new ConventionalRouteBuilder("DELETE", CaptureOperation);
            Options = new ConventionalRouteBuilder("OPTIONS", CaptureOperation);
            // Pipelines start empty; AuthorizeAdministratorsOnly appends a hook to Before.
            After = new();
            Before = new();
            OnError = new();
        }

        public IComponentContext LifetimeScope { get; set; }

        public object Text => Context.Text;

        /// <summary>
        /// Any scoping value other than System counts as space scoped and doubles the routes that
        /// CaptureOperation records.
        /// </summary>
        public bool IsSpaceScoped => scoping != RouteScoping.System;

        /// <summary>
        /// Rebuilt on each access from a snapshot of operations, and each handler closure keeps its
        /// own operation; the null argument is passed as the route condition.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual System.Collections.Generic.IEnumerable<Route> Routes =>
            GetAllOperations().Select(
                operation => Route.FromSync(
                    operation.Method, operation.Route, null,
                    x =>
                    {
                        // Fails with a clear message instead of a NullReferenceException from the
                        // Update call that follows.
                        if (LifetimeScope == null)
                            throw new InvalidOperationException("The LifetimeScope property needs to be set before " + GetType().Name + " can handle HTTP requests. This should have been done when this module was resolved and initialized.");

                        // Runs on every request, before the responder is resolved, so the
                        // validator locator, partition definition, principal and storage and
                        // caching modules can be resolved by the responder and its properties.
                        LifetimeScope.Update(
                            builder =>
                            {
                                builder
                                    .RegisterInstance(ValidatorLocator)
                                    .As<IModelValidatorLocator>();
                                builder
                                    .Register(c => c.ResolveKeyed<ISpacePartitionsDefinitionFactory>(scoping).CreateDefinition())
                                    .As<SpacePartitionsDefinition>();

                                builder.Register(
                                        c =>
                                        {
                                            // Uses the request's user only if it is an
                                            // authenticated IOctopusPrincipalInternal; an
                                            // anonymous or foreign principal falls back to the
                                            // factory's AuthProcessor principal.
                                            if (Context.CurrentUser is IOctopusPrincipalInternal octopusPrincipal &&
                                                ((IIdentity)octopusPrincipal).IsAuthenticated)
                                            {
                                                return octopusPrincipal;
                                            }

                                            return c.Resolve<IUnScopedPrincipalFactory>().AuthProcessor();
                                        }).As<IOctopusPrincipalInternal>()
                                    .SingleInstance();

                                // If we refactored all the stores within CalvaDorConfigurationModule out we could swap the order around.
                                builder.RegisterModule(new ServerStorageModule());
                                builder.RegisterModule(new CachingModule());
                            });

                        // The factory is invoked per request, so every request works with a new
                        // descriptor, and the descriptor names the responder type to resolve.
                        var responseDescriptor = operation.ResponseDescriptorFactory.Invoke();
                        var responderType = responseDescriptor.GetResponderType();

                        // responders take constructor dependencies as implicit properties
                        // this avoids us needing to manually specify every dependency in the container registration
                        // OR have a constructor with every type (because then we'd need a constructor for each permutation
                        // of the dependencies resolved via properties vs constructor arguments)
                        object instance = LifetimeScope.Resolve(responderType);
                        // Only responders implementing IResponderContext get these values; other
                        // responders rely on what the container injects.
                        if (instance is IResponderContext context)
                        {
                            // properties defined in IResponderContext
                            context.ResourceMapper = LifetimeScope.Resolve<IResourceMapper>();
                            context.Response = Response;
                            context.ViewFactory = ViewFactory;
                            context.ModelBinder = LifetimeScope.Resolve<IModelBinder>();
                            // Requires LifetimeScope to be an ILifetimeScope at run time,
                            // otherwise this cast throws InvalidCastException.
                            context.LifetimeScope = (ILifetimeScope)LifetimeScope;
                            // Resolves through the registration added above, so this is either the
                            // authenticated request user or the AuthProcessor principal.
                            context.OctopusPrincipal = LifetimeScope.Resolve<IOctopusPrincipalInternal>();
                            context.RouteScoping = scoping;
                        }

                        // Dynamic dispatch picks the Respond overload that matches the
                        // descriptor's runtime type; if none matches, the runtime binder throws.
                        return ((dynamic)instance).Respond((dynamic)responseDescriptor, Context);
                    })).ToArray();

        public Nancy.Session.ISession Session => Request.Session;

        public ViewRenderer View => new(this);

        public Negotiator Negotiate => new(Context);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public IModelValidatorLocator ValidatorLocator { get; set; }

        public virtual Request Request
        {
            get => Context.Request;
            set => Context.Request = value;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public IViewFactory ViewFactory { get; set; }

        public AfterPipeline After { get; set; }

        public BeforePipeline Before { get; set; }

        public ErrorPipeline OnError { get; set; }

        public NancyContext Context { get; set; }

        public IResponseFormatter Response { get; set; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public Nancy.ModelBinding.IModelBinderLocator ModelBinderLocator { get; set; }

        /// <summary>
        /// Reads and writes pass through to Context; without a Context the getter returns null and
        /// the setter drops the value.
        /// </summary>
        public virtual ModelValidationResult ModelValidationResult
        {
            get => Context?.ModelValidationResult;
            set
            {
                if (Context == null)
                {
                    return;
                }

                Context.ModelValidationResult = value;
            }
        }

        /// <summary>
        /// Null when there is no current user or the user is not an IOctopusPrincipalInternal.
        /// </summary>
        public IOctopusPrincipalInternal OctopusPrincipal => Context.CurrentUser as IOctopusPrincipalInternal;

        protected void AuthorizeAdministratorsOnly()
        {
            // Returning null lets Nancy continue to the route, so any rejection has to come from
            // VerifyIsOctopusAdministrator itself.
            Before += c =>
            {
                OctopusPrincipal.VerifyIsOctopusAdministrator();
                return null;
            };
        }

        /// <summary>
        /// Only expands template parameters; unlike QualifyPublic it adds no scheme, host or
        /// ModulePath.
        /// </summary>
        public string Qualify(string path, object templateParameters = null)
        {
            if (templateParameters != null)
            {
                path = UrlTemplate.Resolve(path, templateParameters);
            }

            return path;
        }

        public string QualifyPublic(string path)
        {
            // Default is the request URL's scheme and port at the request's Host header, with the
            // request URL's host name used when that header is missing or blank.
            var host = Context.Request.Headers["Host"].FirstOrDefault();
            // if the original request came through without a host then Nancy will give us http://null/
            // in which case we should use the value from the request URL
            var builder = new UriBuilder
            {
                Host = Context.Request.Url.HostName,
                Path = "/",
                Port = Context.Request.Url.Port ?? -1,
                Scheme = Context.Request.Url.Scheme,
            };
            // The Host header may carry a port; it is parsed with the request scheme, and a header
            // without a port yields that scheme's default port.
            if (!string.IsNullOrWhiteSpace(host) && Uri.TryCreate(builder.Scheme + "://" + host, UriKind.Absolute, out var hostUri))
            {
                builder.Host = hostUri.Host;
                builder.Port = hostUri.Port;
            }

            // A valid absolute X-Forwarded-Root overrides scheme, host and port and becomes a path
            // prefix; for example, root path /app/ and path /api/x give /app/api/x.
            var root = Context.Request.Headers["X-Forwarded-Root"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(root) && Uri.TryCreate(root, UriKind.Absolute, out var url))
            {
                builder.Host = url.Host;
                builder.Port = url.Port;
                builder.Scheme = url.Scheme;
                path = url.AbsolutePath.TrimEnd('/') + "/" + path.TrimStart('/');
            }

            // The base URI has path "/", so the path resolves against the site root.
            return new Uri(builder.Uri, path).AbsoluteUri;
        }

        /// <summary>
        /// Returns the default only when the key is absent; a value that cannot be converted to
        /// TValue makes Convert.ChangeType throw instead of falling back.
        /// </summary>
        protected TValue QueryString<TValue>(string queryValue, TValue defaultIfNotProvided)
        {
            return Request.Query[queryValue].HasValue
                ? (TValue)Convert.ChangeType(Request.Query[queryValue].Value, typeof(TValue))
                : defaultIfNotProvided;
        }

        protected ConventionalRouteBuilder Get { get; }
        protected ConventionalRouteBuilder Put { get; }
        protected ConventionalRouteBuilder Post { get; }
        protected ConventionalRouteBuilder Delete { get; }
        protected ConventionalRouteBuilder Options { get; }

        /// <summary>
        /// Like the helpers below, only constructs a descriptor; the responder that handles it is
        /// chosen per request through GetResponderType.
        /// </summary>
        protected IndexResponseDescriptor<TModel, TResource> Index<TModel, TResource>(
            string orderBy,
            bool orderDesc = false) where TModel : class, IId where TResource : IResource
        {
            return new IndexResponseDescriptor<TModel, TResource>(orderBy, orderDesc);
        }

        protected ChildIndexResponseDescriptor<TParentModel, TChildModel, TParentResource, TResource>
            ChildIndex<TParentModel, TChildModel, TParentResource, TResource>(
                string orderBy,
                bool orderDesc = false)
            where TParentModel : class, IId
            where TChildModel : class, IId
            where TResource : IResource
        {
            return new ChildIndexResponseDescriptor<TParentModel, TChildModel, TParentResource, TResource>(
                orderBy,
                orderDesc);
        }

        protected ListAllResponseDescriptor<TModel, TResource> ListAll<TModel, TResource>(string orderBy)
            where TModel : class, IDocument
            where TResource : class
        {
            return new ListAllResponseDescriptor<TModel, TResource>(orderBy);
        }

        protected LoadResponseDescriptor<TModel, TResource> Load<TModel, TResource>() where TModel : class, IId
        {
            return new LoadResponseDescriptor<TModel, TResource>();
        }

        protected LoadByIdOrSlugResponseDescriptor<TModel, TResource> LoadByIdOrSlug<TModel, TResource>()
            where TModel : class, IHaveSlug
        {
            return new LoadByIdOrSlugResponseDescriptor<TModel, TResource>();
        }

        protected CreateResponseDescriptor<TModel, TResource> Create<TModel, TResource>()
            where TModel : class, IId
            where TResource : IResource
        {
            return new CreateResponseDescriptor<TModel, TResource>();
        }

        protected DeleteOnBackgroundResponseDescriptor<TModel, TResource> DeleteOnBackground<TModel, TResource>()
            where TModel : class, IDocument
            where TResource : IResource
        {
            return new DeleteOnBackgroundResponseDescriptor<TModel, TResource>();
        }

        protected ModifyResponseDescriptor<TModel, TResource> Modify<TModel, TResource>()
            where TModel : class, IId
            where TResource : IResource
        {
            return new ModifyResponseDescriptor<TModel, TResource>();
        }

        protected CustomActionResponseDescriptor<TResponder> CustomAction<TResponder>()
            where TResponder : CustomActionResponder<TResponder>
        {
            // Passes no resource type, unlike the overload below, which passes TResource.
            return new CustomActionResponseDescriptor<TResponder>(null);
        }

        protected CustomActionResponseDescriptor<TResponder> CustomAction<TResource, TResponder>()
            where TResource : IResource
            where TResponder : CustomActionResponder<TResponder>
        {
            return new CustomActionResponseDescriptor<TResponder>(typeof(TResource));
        }

        protected CustomActionResponseDescriptor<TResponder> CustomCollectionAction<TResponse, TResponder>()
            where TResponder : CustomActionResponder<TResponder>
        {
            // Describes the result as a ResourceCollection of TResponse rather than a single
            // resource.
            return new CustomActionResponseDescriptor<TResponder>(typeof(ResourceCollection<TResponse>));
        }

        protected CustomQueryResponseDescriptor<TResponder> CustomQuery<TResource, TResponder>()
            where TResource : IResource, new()
            where TResponder : CustomQueryResponder<TResponder>
        {
            return new CustomQueryResponseDescriptor<TResponder>(typeof(TResource));
        }

        protected NotSupportedResponseDescriptor NotSupported()
        {
            return new NotSupportedResponseDescriptor();
        }

        protected FileResponseDescriptor<TResponder> File<TResponder>() where TResponder : FileResponder<TResponder>
        {
            return new FileResponseDescriptor<TResponder>();
        }

        /// <summary>
        /// With ModulePath "/api" and route "/users", records "GET+/api/users"; a space-scoped
        /// module also records "/api/(?&lt;name&gt;Spaces-\d+)/users", where name is the base space
        /// id parameter, which matches a request such as /api/Spaces-12/users.
        /// </summary>
        void CaptureOperation(
            string method,
            string route,
            Func<IResponseDescriptor> responseDescriptorFactory)
        {
            var descriptor = new OperationDescription
            {
                Route = ModulePath + route,
                Method = method,
                ResponseDescriptorFactory = responseDescriptorFactory
            };

            operations.Add(descriptor.Method + "+" + descriptor.Route, descriptor);

            if (IsSpaceScoped)
            {
                // The group captures the space id from the URL so it can be read as the named
                // route parameter.
                var spaceRouteSnippet = "(?<" + SpaceRoutingParameters.BaseSpaceIdParameterName + ">Spaces-\\d+)";
                descriptor = new OperationDescription
                {
                    Route = ModulePath + "/" + spaceRouteSnippet + route,
                    Method = method,
                    ResponseDescriptorFactory = responseDescriptorFactory
                };

                operations.Add(descriptor.Method + "+" + descriptor.Route, descriptor);
            }
        }

        /// <summary>
        /// The route must include ModulePath and, for space routes, the full regex segment; lookup
        /// ignores case and throws KeyNotFoundException for an unknown pair.
        /// </summary>
        public OperationDescription GetOperation(string method, string route)
        {
            return operations[method + "+" + route];
        }

        public System.Collections.Generic.IReadOnlyCollection<OperationDescription> GetAllOperations()
        {
            // Returns a copy, so callers cannot change the dictionary through the result.
            return operations.Values.ToArray();
        }
    }
}
