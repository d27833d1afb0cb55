#nullable enable
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure
{
    /// <summary>
    /// Reads the current request's query string, converted to the type the caller asks for.
    /// </summary>
    public class RequestQueryStringDataProvider
    {
        readonly IHttpContextAccessor httpContextAccessor;

        public RequestQueryStringDataProvider(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// The first value given for the parameter; the type's default when it is absent.
        /// </summary>
        public T? GetParameterValue<T>(string name)
        {
            var query = httpContextAccessor.HttpContext?.Request.Query;
            if (query is null || !query.TryGetValue(name, out var values) || values.Count == 0)
                return default;

            return RequestValueConverter.Convert<T>(values[0]);
        }

        /// <summary>
        /// The values of a parameter given as a comma-separated list, repeated or both
        /// ("?spaces=Spaces-1,Spaces-2&amp;spaces=Spaces-3"); null when the parameter is absent.
        /// </summary>
        public T[]? GetCommaSeparatedValues<T>(string name)
        {
            var query = httpContextAccessor.HttpContext?.Request.Query;
            if (query is null || !query.TryGetValue(name, out var values))
                return null;

            return values
                .SelectMany(v => (v ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Select(v => RequestValueConverter.Convert<T>(v))
                .Where(v => v is not null)
                .Select(v => v!)
                .ToArray();
        }
    }
}
