/*
 * Provides the base for API endpoint handlers. Static Register helpers record declared parameters
 * and response kinds in two static lists, which are shared by every responder built on the same
 * TDescriptor type. Respond runs one request: it stores the context and descriptor, runs the
 * descriptor's authorization rules, then its before rules, then the subclass's Execute, then its
 * after rules, and any rule can replace the response. The remaining members help Execute bind and
 * validate models, read query strings, resolve link templates and build paged collections.
 * ResponseDescriptor supplies each endpoint's rule list, starting from three default rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autofac;
using FluentValidation;
using FluentValidation.Results;
using Nancy;
using Nancy.Responses.Negotiation;
using Nancy.Session;
using Nancy.Validation;
using Nancy.ViewEngines;
using Nevermore.Mapping;
using Newtonsoft.Json;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Core.Validation;
using Octopus.CoreUtilities;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Extensibility.Extensions;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Mapping;
using Octopus.Shared.Util;
using Octopus.Versioning.Semver;

namespace CalvaDor.Web.Infrastructure.Api
{
    public abstract partial class Responder<TDescriptor> : IResponder<TDescriptor> where TDescriptor : ResponseDescriptor
    {
        protected abstract Permission ActionLevelPermission { get; }

        /// <summary>
        /// Creates the parameter and adds it to UsedParameters. When the parameter is required, it
        /// also adds the parameter's own bad-request registration to Responses, so a missing
        /// required value is listed as a possible response.
        /// </summary>
        protected static ParameterProperty<T> RegisterParameter<T>(string name, string description = "ERROR - NOT DEFINED", bool required = true)
        {
            var parameter = new ParameterProperty<T>(name, description, required);
            UsedParameters.Add(parameter);
            if (required)
                Responses.Add(parameter.BadRequestRegistration());

            return parameter;
        }

        protected static StatusCodeRegistration RegisterResponse(HttpStatusCode statusCode)
        {
            var statusCodeRegistration = new StatusCodeRegistration(statusCode);
            Responses.Add(statusCodeRegistration);
            return statusCodeRegistration;
        }

        protected static OctopusJsonRegistration<TModel> RegisterReturnedResponse<TModel>(HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            var response = new OctopusJsonRegistration<TModel>(statusCode);
            Responses.Add(response);
            return response;
        }

        protected static FileRegistration RegisterFileResponse(params string[] contentTypes)
        {
            var response = new FileRegistration(contentTypes);
            Responses.Add(response);
            return response;
        }

        protected static InternalServerErrorRegistration RegisterInternalServerError(string description)
        {
            var response = new InternalServerErrorRegistration(description);
            Responses.Add(response);
            return response;
        }

        protected static BadRequestRegistration RegisterBadRequest(string description)
        {
            var response = new BadRequestRegistration(description);
            Responses.Add(response);
            return response;
        }

        protected static BadRequestRegistration RegisterBadRequest(HttpStatusCode statusCode, string description)
        {
            var response = new BadRequestRegistration(statusCode, description);
            Responses.Add(response);
            return response;
        }

        /// <summary>
        /// Adds a generic bad-request registration whose description points callers to the Details
        /// property of the response.
        /// </summary>
        protected static BadRequestRegistration RegisterFailedRequest()
        {
            return RegisterBadRequest("Request failed. Please check Details property for more information.");
        }

        /// <summary>
        /// Indicates that the request targeted a specific resource, and could not find that resource.
        /// </summary>
        protected static NotFoundRegistration RegisterNotFound()
        {
            // Returns a new registration without adding it to Responses, unlike the Register
            // helpers above it.
            return new NotFoundRegistration();
        }

        /// <summary>
        /// Indicates that the request targeted a specific resource, and could not find that resource.
        /// </summary>
        protected static NotFoundRegistration RegisterNotFound(string description)
        {
            return new NotFoundRegistration(description);
        }

        protected static ForbiddenRegistration RegisterForbidden(string description)
        {
            return new ForbiddenRegistration(description);
        }

        protected static InvalidModelRegistration RegisterInvalidModel(string description = "Model is invalid.")
        {
            return new InvalidModelRegistration(description);
        }

        #region Model

        protected NancyContext Context { get; private set; }

        protected Request Request => Context.Request;

        /// <summary>
        /// Starts out null and caches the parsed client version after the first read, so the
        /// User-Agent is parsed at most once per responder instance.
        /// </summary>
        Maybe<SemanticVersion> callerOctopusClientVersion;

        protected Maybe<SemanticVersion> CallerOctopusClientVersion => callerOctopusClientVersion ?? (callerOctopusClientVersion = UserAgentParser.CallerOctopusClientVersion(Request));

        public dynamic NancyParameters => Context.Parameters;

        protected dynamic Parameters => Context.Parameters;

        /// <summary>
        /// The null-conditional lets this return null when no request context has been assigned
        /// yet.
        /// </summary>
        protected dynamic ViewBag => Context?.ViewBag;

        protected ISession Session => Request.Session;

        protected Negotiator Negotiate => new Negotiator(Context);

        /// <summary>
        /// This and the following public properties are set from outside, and they must be set
        /// before Respond or any of the binding helpers are used.
        /// </summary>
        public ILifetimeScope LifetimeScope { get; set; }

        public IResponseFormatter Response { get; set; }

        public IResourceMapper ResourceMapper { get; set; }

        public IViewFactory ViewFactory { get; set; }

        public IModelBinder ModelBinder { get; set; }

        public IOctopusPrincipalInternal OctopusPrincipal { get; set; }

        public RouteScoping RouteScoping { get; set; }

        #endregion

        protected Maybe<TModel> Bind<TModel>()
        {
            return ModelBinder.Bind<TModel>();
        }

        protected void Validate<TModel>(TModel instance)
        {
            ModelBinder.Validate(typeof(TModel), instance);
        }

        protected Maybe<TModel> BindAndValidate<TModel>()
        {
            return ModelBinder.BindAndValidate<TModel>();
        }

        protected Maybe<object> BindAndValidate(Type modelType)
        {
            return ModelBinder.BindAndValidate(modelType);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual ModelValidationResult ModelValidationResult
        {
            get { return Context?.ModelValidationResult; }
            // Writes are silently dropped when there is no context, which matches the getter
            // returning null in that case.
            set
            {
                if (Context == null) return;
                Context.ModelValidationResult = value;
            }
        }

        /// <summary>
        /// Template parameter names are matched case-insensitively. With no template parameters,
        /// the path comes back unchanged and is not passed through UrlTemplate.
        /// </summary>
        protected string ResolveLink(string path, object templateParameters = null)
        {
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (templateParameters != null)
                parameters.AddRange(UrlTemplate.ParametersToDictionary(templateParameters));

            if (parameters.IsNullOrEmpty())
                return path;

            return UrlTemplate.Resolve(path, parameters);
        }

        /// <summary>
        /// Copies request query values for the names declared in the path's first {?...} group. For
        /// example, "/api/items{?skip,take}" on a request with ?skip=10 yields {skip: "10"}, and
        /// take is left out because the request did not supply it. A path without such a group
        /// yields an empty dictionary.
        /// </summary>
        IDictionary<string, object> ConvertQueryStringToParameters(string path)
        {
            // matches a string of the form /Apples/Banana/{id}{?query1,query2}?query1=one&query2=two&query3=three
            var regex = Regex.Match(path, @"\{\?([^}]*)\}"); // match the ?,query1,query2 portion of the path inside {}
            var queryParameterPart = regex.Groups[1].Value;

            if (string.IsNullOrEmpty(queryParameterPart))
                return new Dictionary<string, object>();

            return queryParameterPart.Split(',')
                .Distinct() // we don't want duplicate parameters in the route
                .Select(key => new { key, value = QueryString(key) }) // read the value from the current request
                .Where(parameter => !string.IsNullOrEmpty(parameter.value)) // we don't want to return query strings not specified on the request
                .ToDictionary(parameter => parameter.key, parameter => (object)parameter.value, StringComparer.OrdinalIgnoreCase); // once we have a key:value of the query string params supplied on the url
        }

        /// <summary>
        /// Partial resolution fills in only the parameters that are supplied, so placeholders
        /// without a value stay in the returned path.
        /// </summary>
        protected string ResolveLinkPartial(string path, object templateParameters = null)
        {
            if (templateParameters != null)
                path = UrlTemplate.ResolvePartial(path, templateParameters);

            return path;
        }

        protected string ResolveLink(string path, IDictionary<string, object> dictionary)
        {
            return UrlTemplate.Resolve(path, dictionary);
        }

        /// <summary>
        /// Modifies the QueryDictionary field, so the values set here remain for later calls on the
        /// same responder. Keys that are already present (for example, ones added by query-string
        /// rules) keep their values. The id, skip and take arguments then overwrite any existing
        /// entry. For example, with skip 20 and take 10, a path "{?skip,take}" resolves using 20
        /// and 10 even if the request carried other values.
        /// </summary>
        protected string ResolveLink(string path, string id, int? skip, int? take)
        {
            var parameters = ConvertQueryStringToParameters(path).Where(parameter => !QueryDictionary.ContainsKey(parameter.Key));
            QueryDictionary.AddRange(parameters); // we add the key:value pairs into the querydictionary to be used in the UrlTemplate below

            if (!string.IsNullOrEmpty(id))
                QueryDictionary["id"] = id;

            if (skip.HasValue)
                QueryDictionary["skip"] = skip.Value;

            if (take.HasValue)
                QueryDictionary["take"] = take.Value;

            return UrlTemplate.Resolve(path, QueryDictionary);
        }

        /// <summary>
        /// Returns null when the name is absent from the query string.
        /// </summary>
        protected string QueryString(string queryValue)
        {
            return QueryString<string>(queryValue, null);
        }

        /// <summary>
        /// Returns None when the value is missing, blank or not parseable as a date.
        /// </summary>
        protected Maybe<DateTimeOffset> QueryStringDate(string queryValue)
        {
            var rawValue = QueryString(queryValue);

            if (string.IsNullOrWhiteSpace(rawValue))
                return Maybe<DateTimeOffset>.None;

            return DateTimeOffset.TryParse(rawValue, out var value) ? value.AsSome() : Maybe<DateTimeOffset>.None;
        }

        /// <summary>
        /// Checks HasValue before converting, so an absent key returns the caller's default. A key
        /// that is present is converted to TValue through AmazingConverter.
        /// </summary>
        protected TValue QueryString<TValue>(string queryValue, TValue defaultIfNotProvided)
        {
            if (Request.Query[queryValue].HasValue)
            {
                return (TValue)AmazingConverter.Convert((object)Request.Query[queryValue].Value, typeof(TValue));
            }

            return defaultIfNotProvided;
        }

        /// <summary>
        /// Creates a collection resource from the supplied models.
        /// </summary>
        /// <typeparam name="TResource">The resource type mapped from the model.</typeparam>
        /// <param name="models">The models used in the collection.</param>
        /// <param name="itemsPerPage">The number of items in the collection.</param>
        /// <param name="totalResults">The count of items possible in the collection.</param>
        /// <param name="links">The links applicable to the collection.</param>
        /// <param name="customMapping">Used to supply further (or override) resource mapping based on the model.</param>
        protected ResourceCollection<TResource> Collection<TResource>(IList models, int itemsPerPage, int totalResults, LinkCollection links, Func<TResource, TResource> customMapping = null)
            where TResource : IResource
        {
            // OfType<object> skips null entries in the list. Each model is mapped shallowly, and
            // when customMapping is given, its return value replaces the mapped resource.
            var converted = models.OfType<object>().Select(model =>
            {
                var resource = ResourceMapper.ConvertTo<TResource>(model, ResourceMapperMode.Shallow);
                if (customMapping != null) return customMapping(resource);
                return resource;
            }).ToList();

            return Collection(converted, itemsPerPage, totalResults, links);
        }

        /// <summary>
        /// Creates a collection resource from the supplied resources.
        /// </summary>
        /// <typeparam name="TResource">The resource type.</typeparam>
        /// <param name="models">The resources used in the collection.</param>
        /// <param name="itemsPerPage">The number of items in the collection.</param>
        /// <param name="totalResults">The count of items possible in the collection.</param>
        /// <param name="links">The links applicable to the collection.</param>
        protected ResourceCollection<TResource> Collection<TResource>(IList<TResource> models, int itemsPerPage, int totalResults, LinkCollection links)
            where TResource : IResource
        {
            // itemsPerPage and totalResults are stored as given and are not checked against the
            // number of models.
            return new ResourceCollection<TResource>(models, links)
            {
                ItemsPerPage = itemsPerPage,
                TotalResults = totalResults
            };
        }

        /// <summary>
        /// Both lists are static on a generic class, so every responder that uses the same
        /// TDescriptor type shares one copy.
        /// </summary>
        public static List<IResponderParameter> UsedParameters { get; } = new List<IResponderParameter>();

        public static List<BaseResponseRegistration> Responses { get; } = new List<BaseResponseRegistration>();

        /// <summary>
        /// Authorization rules run before before-rules, and the ?? means before-rules run only when
        /// no authorization rule vetoed. A veto from either stage skips Execute entirely.
        /// After-rules receive the executed response and may return a replacement; otherwise the
        /// executed response is returned.
        /// </summary>
        public Response Respond(TDescriptor options, NancyContext context)
        {
            if (options != null)
                SupplyActionSpecificPermissionRule(options);

            // Context and Options must be assigned before any rule runs, because the rule context
            // and ExecuteRegisteredRules both read them.
            Context = context;
            Options = options;

            var response = ExecuteRegisteredRules<IAuthorizationRule>((ctx, rule) => rule.AuthorizeAction(ctx)) ??
                           ExecuteRegisteredRules<IBeforeRule>((ctx, rule) => rule.Before(ctx));

            if (response != null)
                return response.Response;

            var actualResponse = ExecuteRegistered().Response;

            var registeredResponse = ExecuteRegisteredRules<IAfterRule>((ctx, rule) => rule.After(actualResponse, ctx));

            return registeredResponse?.Response ?? actualResponse;
        }

        private void SupplyActionSpecificPermissionRule(TDescriptor options)
        {
            // When the permission is Permission.None, no action-level rule is added to the
            // descriptor.
            if (ActionLevelPermission == Permission.None)
                return;
            options.WithRule(new ActionLevelPermissionRule(ActionLevelPermission, RouteScoping));
        }

        protected TDescriptor Options { get; private set; }

        /// <summary>
        /// Wraps a plain Response as an IResponseProvider, so the rule runners can use null to mean
        /// "no veto" and a wrapper to mean "stop here".
        /// </summary>
        class WrappedRegisteredResponse : IResponseProvider
        {
            public Response Response { get; set; }
        }

        /// <summary>
        /// Subclasses can override this to supply the response in another way; by default it wraps
        /// the result of Execute.
        /// </summary>
        protected virtual IResponseProvider ExecuteRegistered()
        {
            return new WrappedRegisteredResponse
            {
                Response = Execute()
            };
        }

        /// <summary>
        /// Per-instance store shared between query-string rules (written in ExecuteRegisteredRules)
        /// and link resolution (read in ResolveLink).
        /// </summary>
        protected IDictionary<string, object> QueryDictionary = new Dictionary<string, object>();

        /// <summary>
        /// Handles only rules of type TRule and only when Options carries rules; otherwise it
        /// returns null, which means "continue". The same rule context is reused for every rule, so
        /// the first rule that sets VetoResponse ends the loop.
        /// </summary>
        protected IResponseProvider ExecuteRegisteredRules<TRule>(Action<ISpecialRuleContext, TRule> ruleCallback) where TRule : class, IRule
        {
            if (Options is IHaveRules haveRules)
            {
                var context = SpecialRuleContext;

                foreach (var rule in haveRules.Rules.OfType<TRule>())
                {
                    // A query-string rule's name/value pair is recorded only when its value is
                    // non-null. Dictionary Add throws if the same key was recorded earlier on this
                    // instance.
                    if ((rule as IQueryStringRule)?.QueryStringNameValuePair(context).Value != null)
                    {
                        QueryDictionary.Add((rule as IQueryStringRule).QueryStringNameValuePair(context));
                    }

                    // Properties are injected into each rule just before its callback, so rule
                    // dependencies come from the current lifetime scope.
                    LifetimeScope.InjectProperties(rule);
                    ruleCallback(context, rule);
                    if (context.VetoResponse != null)
                    {
                        return new WrappedRegisteredResponse
                        {
                            Response = context.VetoResponse
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Each read builds a new context, so a veto set on one instance is not seen through
        /// another. The rule runners capture it once per call for this reason.
        /// </summary>
        protected ISpecialRuleContext SpecialRuleContext => new SpecialRuleContext
        {
            Principal = OctopusPrincipal,
            Request = Request,
            Parameters = Parameters,
            NancyContext = Context
        };

        /// <summary>
        /// Same veto loop as ExecuteRegisteredRules, but it returns the bare Response and does not
        /// record query-string pairs.
        /// </summary>
        protected Response ExecuteRules<TRule>(Action<ISpecialRuleContext, TRule> ruleCallback) where TRule : class, IRule
        {
            if (Options is IHaveRules haveRules)
            {
                var context = SpecialRuleContext;

                foreach (var rule in haveRules.Rules.OfType<TRule>())
                {
                    LifetimeScope.InjectProperties(rule);
                    ruleCallback(context, rule);
                    if (context.VetoResponse != null)
                    {
                        return context.VetoResponse;
                    }
                }
            }

            return null;
        }

        protected TReturn ExecuteFirstRule<TRule, TReturn>(Func<TRule, TReturn> ruleCallback) where TRule : class, IRule where TReturn : class
        {
            // This is an explicit cast rather than "as". A null Options becomes null and takes the
            // early return, while a non-null Options that does not implement IHaveRules throws.
            var haveRules = (IHaveRules)Options;
            if (haveRules == null)
                return null;

            // Returns the first non-null result from a matching rule; any later rules are not
            // called.
            foreach (var rule in haveRules.Rules.OfType<TRule>())
            {
                LifetimeScope.InjectProperties(rule);
                var ruleResult = ruleCallback(rule);
                if (ruleResult != null)
                    return ruleResult;
            }

            return null;
        }

        /// <summary>
        /// Uses the model's runtime type to choose validators, so a validator for a derived type
        /// applies even when TModel is a base type. Errors from every applicable validator are
        /// combined into one result. If nothing applies, the result has no errors.
        /// </summary>
        protected ValidationResult ValidateModel<TModel>(IEnumerable<IDocumentValidator> validators, TModel model)
        {
            var results = new ValidationResult();
            foreach (var validator in validators)
            {
                if (!validator.CanValidateInstancesOfType(model.GetType()))
                    continue;

                var ruleValidation = validator.Validate(model);
                results.Errors.AddRange(ruleValidation.Errors);
            }
            return results;
        }

        protected static dynamic GetDynamicBody(Request request)
        {
            // Reads the whole body as text. Disposing the StreamReader also disposes the request
            // body stream, so the body cannot be read again afterwards.
            using (var reader = new StreamReader(request.Body))
            {
                // With no target type, Json.NET returns a JToken-based object, or null for empty
                // input.
                return JsonConvert.DeserializeObject(reader.ReadToEnd());
            }
        }
    }

    public abstract class ResponseDescriptor : IResponseDescriptor
    {
        /// <summary>
        /// These rule instances are static, so every descriptor starts with references to the same
        /// three objects.
        /// </summary>
        static readonly IRule[] DefaultRules = {
            new AuthenticatedRule(),
            new AntiforgeryTokenValidatedRule(),
            new ReadOnlyGuestAccessRule()
        };

        /// <summary>
        /// Each descriptor gets its own list copied from the defaults, so adding rules to one
        /// descriptor does not affect the others.
        /// </summary>
        public List<IRule> Rules { get; } = new List<IRule>(DefaultRules);

        readonly Type responderImplementationType;

        protected ResponseDescriptor(Type responderImplementationType)
        {
            this.responderImplementationType = responderImplementationType;
            ResourceTypes = new List<Type>();

            // The type test runs on the derived instance, so descriptors that implement
            // IHaveRules<IPersistenceRule> automatically get the referenced-document check added
            // after the defaults.
            if (this is IHaveRules<IPersistenceRule>)
                Rules.Add(new ReferencedDocumentsMustExistViaReflectionRule());
        }

        public string Description { get; set; }

        public List<Type> ResourceTypes { get; set; }

        public Type GetResponderType()
        {
            return responderImplementationType;
        }
    }
}
