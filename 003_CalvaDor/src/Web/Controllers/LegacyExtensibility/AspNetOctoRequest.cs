/*
 * Adapts the current ASP.NET Core request to the IOctoRequest interface, so extension actions can
 * read route values, query string, form, headers, cookies, user and body without touching
 * HttpContext. The constructor takes a one-time snapshot of route and query values as string
 * dictionaries. When the request has form content and a model was bound, it also re-parses the
 * model's string form as URL-encoded text into the form collection. The HandleAsync overloads
 * resolve one to five declared parameters in order through GetParameterValue. The success callback
 * runs only when every parameter resolves, and the first unresolved required parameter ends the
 * call with a DomainException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Serialization.Json;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Web.Middleware.ActionFilters;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public class AspNetOctoRequest : IOctoRequest
    {
        readonly ApiContractSerializer serializer;
        readonly IOriginalClientIpAddressRetriever originalClientIpAddressRetriever;
        readonly IModelAccessor modelAccessor;
        readonly HttpContext context;
        /// <summary>
        /// Route values, flattened by Convert to one string each; parameters of the path kind are
        /// looked up here.
        /// </summary>
        readonly Dictionary<string, string> parameters;
        /// <summary>
        /// Query string values, one string per key (the first when a key repeats); every non-path
        /// parameter is looked up here.
        /// </summary>
        readonly Dictionary<string, string> query;
        /// <summary>
        /// Starts empty, so Form returns an empty dictionary when the request is not form content
        /// or no model was bound; the constructor may replace it.
        /// </summary>
        readonly NameValueCollection form = new NameValueCollection();

        public AspNetOctoRequest(IHttpContextAccessor accessor, IModelAccessor modelAccessor, ApiContractSerializer serializer, IOriginalClientIpAddressRetriever originalClientIpAddressRetriever)
        {
            this.serializer = serializer;
            this.originalClientIpAddressRetriever = originalClientIpAddressRetriever;
            this.modelAccessor = modelAccessor;
            context = accessor.HttpContext;
            // The snapshot is taken at construction, so later changes to route values are not
            // seen.
            parameters = context.Request.RouteValues.ToDictionary(p => p.Key, p => Convert(p.Value));
            query = context.Request.Query.ToDictionary(p => p.Key, p => Convert(p.Value));

            // Needs both a form content type and a bound model; the model's ToString output is
            // parsed as URL-encoded text, e.g. "name=x&env=1" gives name→x and env→1.
            if (context.Request.HasFormContentType && modelAccessor.Model != null)
            {
                form = HttpUtility.ParseQueryString(modelAccessor.Model.ToString());
            }
        }

        /// <summary>
        /// Delegates to the retriever with the live context on every read; nothing is cached.
        /// </summary>
        public IPAddress IdAddress => originalClientIpAddressRetriever.Get(context);

        public string Scheme => context.Request.Scheme;

        public bool IsHttps => context.Request.IsHttps;

        public string Host => context.Request.Host.Host;

        public string PathBase => context.Request.PathBase;

        public string Path => context.Request.Path;

        public string Protocol => context.Request.Protocol;

        /// <summary>
        /// Builds a new case-insensitive dictionary on each access and replaces null header values
        /// with empty strings, so no entry holds a null value.
        /// </summary>
        public IDictionary<string, IEnumerable<string>> Headers => context.Request.Headers.ToDictionary(x => x.Key, x => x.Value.Select(value => value ?? ""), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Goes through CollectionExtensionMethods.ToDictionary, so a repeated form field keeps
        /// only its first value.
        /// </summary>
        public IDictionary<string, string> Form => form.ToDictionary();

        public IDictionary<string, string> Cookies => context.Request.Cookies.ToDictionary(x => x.Key, x => x.Value);

        public IPrincipal User => context.User;

        /// <summary>
        /// The registration argument is not consulted; the target type comes from TResource alone,
        /// and reading the body is left to the model accessor with the contract serializer.
        /// </summary>
        public TResource GetBody<TResource>(RequestBodyRegistration<TResource> requestBodyRegistration)
        {
            return modelAccessor.ModelAs<TResource>(serializer);
        }

        /// <summary>
        /// With no parameters to resolve, the callback runs unconditionally.
        /// </summary>
        public async Task<IOctoResponseProvider> HandleAsync(Func<Task<IOctoResponseProvider>> onSuccess)
        {
            return await onSuccess();
        }

        /// <summary>
        /// Resolves the parameter first; if it is required and absent, MissingParameterResponse
        /// throws and the callback never runs.
        /// </summary>
        public async Task<IOctoResponseProvider> HandleAsync<T>(IResponderParameter<T> parameter, Func<T, Task<IOctoResponseProvider>> onSuccess)
        {
            var value = GetParameterValue(parameter);
            if (!value.Success)
                return await MissingParameterResponse(parameter);

            return await onSuccess(value.Value);
        }

        /// <summary>
        /// Parameters resolve strictly left to right, so when both are missing the exception names
        /// parameter1 and parameter2 is never looked up.
        /// </summary>
        public async Task<IOctoResponseProvider> HandleAsync<T1, T2>(IResponderParameter<T1> parameter1, IResponderParameter<T2> parameter2, Func<T1, T2, Task<IOctoResponseProvider>> onSuccess)
        {
            var value1 = GetParameterValue(parameter1);
            if (!value1.Success)
                return await MissingParameterResponse(parameter1);
            var value2 = GetParameterValue(parameter2);
            if (!value2.Success)
                return await MissingParameterResponse(parameter2);

            return await onSuccess(value1.Value,
                                   value2.Value);
        }

        /// <summary>
        /// Same left-to-right pattern as the two-parameter overload, extended to three parameters.
        /// </summary>
        public async Task<IOctoResponseProvider> HandleAsync<T1, T2, T3>(IResponderParameter<T1> parameter1, IResponderParameter<T2> parameter2, IResponderParameter<T3> parameter3, Func<T1, T2, T3, Task<IOctoResponseProvider>> onSuccess)
        {
            var value1 = GetParameterValue(parameter1);
            if (!value1.Success)
                return await MissingParameterResponse(parameter1);
            var value2 = GetParameterValue(parameter2);
            if (!value2.Success)
                return await MissingParameterResponse(parameter2);
            var value3 = GetParameterValue(parameter3);
            if (!value3.Success)
                return await MissingParameterResponse(parameter3);

            return await onSuccess(value1.Value,
                                   value2.Value,
                                   value3.Value);
        }

        /// <summary>
        /// Same left-to-right pattern, extended to four parameters.
        /// </summary>
        public async Task<IOctoResponseProvider> HandleAsync<T1, T2, T3, T4>(IResponderParameter<T1> parameter1, IResponderParameter<T2> parameter2, IResponderParameter<T3> parameter3, IResponderParameter<T4> parameter4, Func<T1, T2, T3, T4, Task<IOctoResponseProvider>> onSuccess)
        {
            var value1 = GetParameterValue(parameter1);
            if (!value1.Success)
                return await MissingParameterResponse(parameter1);
            var value2 = GetParameterValue(parameter2);
            if (!value2.Success)
                return await MissingParameterResponse(parameter2);
            var value3 = GetParameterValue(parameter3);
            if (!value3.Success)
                return await MissingParameterResponse(parameter3);
            var value4 = GetParameterValue(parameter4);
            if (!value4.Success)
                return await MissingParameterResponse(parameter4);

            return await onSuccess(value1.Value,
                                   value2.Value,
                                   value3.Value,
                                   value4.Value);
        }

        /// <summary>
        /// Same left-to-right pattern, extended to five parameters.
        /// </summary>
        public async Task<IOctoResponseProvider> HandleAsync<T1, T2, T3, T4, T5>(IResponderParameter<T1> parameter1, IResponderParameter<T2> parameter2, IResponderParameter<T3> parameter3, IResponderParameter<T4> parameter4, IResponderParameter<T5> parameter5, Func<T1, T2, T3, T4, T5, Task<IOctoResponseProvider>> onSuccess)
        {
            var value1 = GetParameterValue(parameter1);
            if (!value1.Success)
                return await MissingParameterResponse(parameter1);
            var value2 = GetParameterValue(parameter2);
            if (!value2.Success)
                return await MissingParameterResponse(parameter2);
            var value3 = GetParameterValue(parameter3);
            if (!value3.Success)
                return await MissingParameterResponse(parameter3);
            var value4 = GetParameterValue(parameter4);
            if (!value4.Success)
                return await MissingParameterResponse(parameter4);
            var value5 = GetParameterValue(parameter5);
            if (!value5.Success)
                return await MissingParameterResponse(parameter5);

            return await onSuccess(value1.Value,
                                   value2.Value,
                                   value3.Value,
                                   value4.Value,
                                   value5.Value);
        }

        /// <summary>
        /// Never yields a response: after the awaited no-op it throws a DomainException naming the
        /// parameter, which propagates out of the awaiting HandleAsync.
        /// </summary>
        static async Task<IOctoResponseProvider> MissingParameterResponse<T>(IResponderParameter<T> parameter)
        {
            await Task.CompletedTask;
            throw new DomainException($"Expected {parameter.Name} to be provided");
        }

        (bool Success, T Value) GetParameterValue<T>(IResponderParameter<T> parameter)
        {
            // Path parameters read from the route values; every other parameter kind reads from
            // the query string.
            var source = parameter is IResponderPathParameter<T> ? parameters : query;
            T value = default;

            // A present key wins even when its value is empty; the string goes through ChangeType,
            // e.g. "42" for an int parameter gives 42, while "abc" for int throws from ChangeType.
            if (source.ContainsKey(parameter.Name))
            {
                return (true, (T)System.Convert.ChangeType(source[parameter.Name], typeof(T)));
            }

            // An absent parameter that is not marked required is treated as optional, and its
            // DefaultValue counts as success.
            if (parameter is not IRequiredParameter)
            {
                return (true, ((IOptionalParameter<T>)parameter).DefaultValue);
            }

            // Only a required parameter with no key reaches here; the default(T) returned
            // alongside false is ignored by every caller.
            return (false, value);
        }

        /// <summary>
        /// Flattens a route or query value to one string: the first element of a string array or
        /// StringValues, a plain string unchanged, and an empty string for null or for a
        /// StringValues whose first entry is null. Any other type throws NotSupportedException,
        /// e.g. a route value stored as an int.
        /// </summary>
        internal static string Convert(object value)
        {
            return value switch
            {
                string[] stringValue => stringValue.First(),
                StringValues values => values[0] ?? string.Empty,
                string stringValue => stringValue,
                null => string.Empty,
                _ => throw new NotSupportedException($"unhandled value {value} of type {value.GetType()}")
            };
        }
    }
}
