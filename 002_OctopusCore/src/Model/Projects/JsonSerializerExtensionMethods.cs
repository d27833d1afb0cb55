/*
 * Builds a copy of a Json.NET serializer that leaves out one converter, and reads typed context
 * off a serializer.
 */
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Projects
{
    public static class JsonSerializerExtensionMethods
    {
        /// <summary>
        /// Public, settable, non-obsolete properties are cached once and copied onto the fresh
        /// serializer, so the copy keeps the original's settings.
        /// </summary>
        static readonly PropertyInfo[] JsonSerializerPropertyInfosToSet = typeof(JsonSerializer).GetTypeInfo().DeclaredProperties.Where(p => p.SetMethod != null && !p.SetMethod.IsPrivate && !p.IsDefined(typeof(System.ObsoleteAttribute))).ToArray();

        public static JsonSerializer WithoutConverter(
            this JsonSerializer serializer,
            JsonConverter converterToExclude)
        {
            var serializerWithoutConverter = new JsonSerializer();
            foreach (var propertyInfo in JsonSerializerPropertyInfosToSet)
            {
                propertyInfo.SetValue(serializerWithoutConverter, propertyInfo.GetValue(serializer, null), null);
            }

            // Converters are compared by reference; every other converter is kept in its original
            // order.
            foreach (var converter in serializer.Converters)
            {
                if (converter != converterToExclude)
                    serializerWithoutConverter.Converters.Add(converter);
            }

            return serializerWithoutConverter;
        }

        public static TContext GetAdditionalContext<TContext>(this JsonSerializer serializer)
        {
            // The cast fails when the streaming context's object is not a TContext.
            return (TContext) serializer.Context.Context;
        }
    }
}
