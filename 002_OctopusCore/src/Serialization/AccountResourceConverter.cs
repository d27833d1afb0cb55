using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Serialization
{
    public class AccountResourceConverter<T> : JsonConverter<T>
    {
        const string DetailsPropertyName = "Details";

        /// <summary>
        /// Computed once for each T. These are the names that ReadJson treats as root-level
        /// members; any other property is pushed into Details. Properties marked JsonIgnore count
        /// as unknown.
        /// </summary>
        static readonly Dictionary<string, System.Reflection.PropertyInfo> AccountResourcePropertyNames =
            typeof(T).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty)
                .Where(info => !info.IsDefined(typeof(JsonIgnoreAttribute)))
                .ToDictionary(info => info.Name, info => info);

        public override void WriteJson(JsonWriter writer, T? value, JsonSerializer serializer)
        {
            // Serializing without this converter avoids recursing back into WriteJson.
            var jObject = JObject.FromObject(value!, serializer.WithoutConverter(this));

            //Move account-specific properties from the Details up to the root level as {accountType}_{propertyName}
            //We don't need to check for type because typically that causes a loop. We are on the T level here so we know
            //Details is not supposed to exist at T anymore.
            if (jObject[DetailsPropertyName] is { Type: JTokenType.Object } details)
            {
                // Root properties win over same-named detail properties, which are dropped.
                // Details is removed even when it is not an object.
                foreach (var accountdProperty in ((JObject)details).Properties())
                {
                    //Only add if there is no conflict - that way we can only override in the API
                    if (!jObject.ContainsKey(accountdProperty.Name))
                        jObject.Add(accountdProperty.Name, accountdProperty.Value);
                }
            }

            jObject.Remove(DetailsPropertyName);

            jObject.WriteTo(writer);
        }

        /// <summary>
        /// Inverse of WriteJson: unknown root properties are gathered into a new Details object. If
        /// the input already had a "Details" object, its properties are merged into the new one.
        /// </summary>
        public override T ReadJson(JsonReader reader, Type objectType, T? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var jObject = JObject.Load(reader);

            //First create the Details with the properties not recognised in this T type
            var details = new JObject();
            foreach (var property in jObject.Properties())
            {
                if (property.Name == DetailsPropertyName && property.Value is JObject existingDetails)
                    details.Merge(existingDetails);
                else if (!AccountResourcePropertyNames.ContainsKey(property.Name))
                    details[property.Name] = property.Value;
            }

            //Then add the Details to the JObject information
            jObject[DetailsPropertyName] = details;

            //Finally allow that extended object to be read into the T type
            return jObject.ToObject<T>(serializer.WithoutConverter(this))!;
        }
    }
}
