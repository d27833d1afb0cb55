using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Octopus.Core.Extensions
{
    public static class SerializationExtensionMethods
    {
        public static string ToJson<T>(this JsonSerializer jsonSerializer, T input)
        {
            // The runtime type is used so that properties of a derived type are written; for null
            // input the declared type is used instead.
            var derivedType = input != null ? input.GetType() : typeof(T);

            // The invariant culture keeps numbers and dates written the same regardless of the
            // server's culture.
            using (var stringWriter = new StringWriter(new StringBuilder(), CultureInfo.InvariantCulture))
            using (var jsonTextWriter = new JsonTextWriter(stringWriter) {Formatting = jsonSerializer.Formatting})
            {
                jsonSerializer.Serialize(jsonTextWriter, input, derivedType);
                return stringWriter.ToString();
            }
        }
        
        /// <summary>
        /// Note that it calls JsonSerializer.Deserialize(typeof(T)) and not JsonSerializer.Deserialize(object)
        /// IOW you lose support for inheritance.
        /// </summary>
        public static T FromJson<T>(this JsonSerializer jsonSerializer, string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            var derivedType = typeof(T);

            // The cast throws if the serializer returns an incompatible object; for a JSON "null"
            // literal and a value type T it throws NullReferenceException.
            return (T)FromJson(jsonSerializer, json, derivedType);
        }
        
        public static object FromJson(this JsonSerializer jsonSerializer, string json, Type objectType)
        {
            using (var textReader = new JsonTextReader(new StringReader(json)))
            {
                return jsonSerializer.Deserialize(textReader, objectType);
            }
        }

        /// <summary>
        /// Useful to configure with commonly used options (nam, formatting, etc)
        /// </summary>
        public static void Configure(this JsonSerializer jsonSerializer, JsonSerializerSettings settings)
        {
            // This reaches a non-public static method of JsonSerializer through reflection; if a
            // Newtonsoft.Json release renames or removes it, GetMethod returns null and the Invoke
            // call throws NullReferenceException.
            var applySerializeSettingsMethod = typeof(JsonSerializer).GetMethod("ApplySerializerSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            applySerializeSettingsMethod.Invoke(null, new object[] { jsonSerializer, settings });
        }

        /// <summary>
        /// Tries to extract a list of T like .ToList would do, but if the JToken has no value returns null otherwise will throw
        /// </summary>
        /// <typeparam name="T">The type of elements expected on the list</typeparam>
        /// <param name="token">The token to extract the list from</param>
        /// <returns>The list or null if the underlying token was not set</returns>
        public static System.Collections.Generic.List<T> TryToList<T>(this JToken token)
        {
            // An empty array or object also has no values, so it yields null rather than an empty
            // list.
            if (!token.HasValues)
                return null;
            return token.ToObject<System.Collections.Generic.List<T>>();
        }
    }
}
