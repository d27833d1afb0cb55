/*
 * Holds a bound request model and lets callers re-read it as JSON. ModelAs deserializes a string
 * Model into T with the supplied serializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Octopus.Core.Serialization.Json;

namespace CalvaDor.Web.Middleware.ActionFilters;

public static class ModelAccessorExtensionMethods
{
    public static T ModelAs<T>(this IModelAccessor accessor, ApiContractSerializer serializer)
    {
        // A null or non-string Model falls through to the ArgumentException below.
        if (accessor.Model is string stringModel)
        {
            using var reader = new JsonTextReader(new StringReader(stringModel));
            // JSON that deserializes to null, such as the literal null, becomes a
            // SerializationException.
            return serializer.Deserialize<T>(reader)
                   ?? throw new SerializationException("Failed to deserialize bound model");
        }

        throw new ArgumentException(
            "ModelAs will only work with string models, and is specifically designed for LegacyExtensibility.");
    }
}

public class ModelAccessor : IModelAccessor
{
    public object? Model { get; set; }
}
