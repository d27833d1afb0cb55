#nullable enable
using Microsoft.AspNetCore.Http;
using Octopus.Core.Infrastructure;
using Octopus.TinyTypes;

namespace CalvaDor.Web.Infrastructure
{
    /// <summary>
    /// Reads the current request's route parameters, converted to the type the caller asks for.
    /// A parameter the route does not hold, or one given as blank text, gives the type's default.
    /// </summary>
    public class RequestParametersProvider
    {
        readonly IHttpContextAccessor httpContextAccessor;

        public RequestParametersProvider(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
        }

        public T? GetParameterValue<T>(string name)
        {
            var value = httpContextAccessor.HttpContext?.Request.RouteValues[name];
            return RequestValueConverter.Convert<T>(value);
        }
    }

    static class RequestValueConverter
    {
        /// <summary>
        /// String tiny types (ids, slugs) are built through their constructor; every other type goes
        /// through the program's general converter.
        /// </summary>
        public static T? Convert<T>(object? value)
        {
            if (value is null || (value is string text && string.IsNullOrWhiteSpace(text)))
                return default;

            if (value is T typed)
                return typed;

            var targetType = typeof(T);
            if (targetType.IsTinyType() && targetType.UnderlyingValueType() == typeof(string))
                return (T)TinyType<string>.Create(targetType, value.ToString()!);

            return AmazingConverter.Convert<T>(value);
        }
    }
}
