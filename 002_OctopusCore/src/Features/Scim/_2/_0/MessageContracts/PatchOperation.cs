using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    public class PatchOperation
    {
        [JsonProperty(PropertyName = "op")]
        [Required]
        public OperationType? Op { get; set; }

        /// <summary>
        /// Path may be null; the error messages then show an empty path.
        /// </summary>
        [JsonProperty(PropertyName = "path")]
        public ScimPath Path { get; set; }

        [JsonProperty(PropertyName = "value")]
        [Optional]
        public object Value { get; set; }

        /// <summary>
        /// It's possible that we might be sent an attribute with no value. We need some way of getting the value, reporting a clean error if there's no value.
        /// </summary>
        /// <typeparam name="T">The type of the value that we'd expect</typeparam>
        /// <returns>The attribute as the passed type</returns>
        /// <exception cref="NotSupportedException">If the attribute doesn't contain a value.</exception>
        public T GetRequiredValueAs<T>()
        {
            // A value already of type T, deserialised directly, is returned unchanged.
            if (Value is T tValue)
            {
                return tValue;
            }

            // A null value, or one that is neither T nor a JToken, counts as no value.
            if (Value is not JToken token)
            {
                throw new NotSupportedException($"The attribute identified by '{Path}' did not contain a Value.");
            }

            // ToObject can still return null, for example for a JSON null token, and that is
            // reported the same way as a missing value.
            return token.ToObject<T>() ?? throw new NotSupportedException($"The attribute identified by '{Path}' did not contain a Value.");
        }
    }
}
