/*
 * Finds a candidate API key on a request without checking whether the key is valid. Four fixed
 * sources are tried in order, and the first non-blank value wins. Only when all are blank and the
 * toggle is enabled is a Bearer value in the Authorization header considered. A blank result
 * becomes a Failure; anything else becomes a Success carrying the key.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class ApiKeyLocator : IApiKeyLocator
    {
        private ApiKeyInAuthorizationHeaderFeatureToggle _ApiKeyInAuthorizationHeaderFeatureToggle;

        public ApiKeyLocator(ApiKeyInAuthorizationHeaderFeatureToggle apiKeyInAuthorizationHeaderFeatureToggle)
        {
            _ApiKeyInAuthorizationHeaderFeatureToggle = apiKeyInAuthorizationHeaderFeatureToggle;
        }

        public Result Locate(HttpRequest request)
        {
            // Select is lazy, so getters after the first non-blank hit are never called.
            var key = ApiKeyGetters
                .Select(getter => getter(request))
                .FirstOrDefault(key => !string.IsNullOrWhiteSpace(key));

            if (string.IsNullOrWhiteSpace(key) && _ApiKeyInAuthorizationHeaderFeatureToggle.IsEnabled)
            {
                key = ExtractApiKeyFromAuthorizationHeader(request.Headers.Authorization.FirstOrDefault());
            }

            return string.IsNullOrWhiteSpace(key)
                ? Result.Failure()
                : Result.Success(key);
        }

        string ExtractApiKeyFromAuthorizationHeader(string authHeader)
        {
            // Just need to parse and validate the format. The rest of the request processing handles other auth problems.
            var isValid = System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(authHeader, out var authHeaderValue);
            if (!isValid)
            {
                return null;
            }

            // The scheme match ignores case, so "bearer" also qualifies here.
            if (!string.Equals(authHeaderValue.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var key = authHeaderValue.Parameter?.Trim();
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            // A Bearer value without the API key prefix, such as another kind of token, is not
            // taken as a key, so Locate fails for it.
            if (!key.StartsWith(ApiKey.Prefix))
            {
                return null;
            }

            return key;
        }

        /// <summary>
        /// Array order sets priority: first the API key header, then the "ApiKey" query parameter,
        /// then "api-key", then the X-NuGet-ApiKey header.
        /// </summary>
        static readonly Func<HttpRequest, string>[] ApiKeyGetters =
        {
            request => request.Headers[Core.Resources.ApiConstants.ApiKeyHttpHeaderName].FirstOrDefault(),
            request => request.Query["ApiKey"].FirstOrDefault(),
            request => request.Query["api-key"].FirstOrDefault(),
            request => request.Headers["X-NuGet-ApiKey"].FirstOrDefault()
        };

        /// <summary>
        /// Failure leaves IsSuccessful false and Key null, and only the two factories can create
        /// instances.
        /// </summary>
        public class Result
        {
            Result()
            {
            }

            public bool IsSuccessful { get; set; }
            public string Key { get; set; }

            public static Result Success(string key) => new Result { IsSuccessful = true, Key = key };
            public static Result Failure() => new Result();
        }
    }
}
