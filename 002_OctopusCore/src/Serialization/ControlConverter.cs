/*
 * Newtonsoft converter for every Control subtype that writes the runtime type name into a "Type"
 * property beside all public properties. It reads the object back by resolving that name within
 * Control's namespace and assembly, and builds it through its public constructor. Each constructor
 * parameter is filled from the JSON property of the same name with its first letter capitalised,
 * and then public properties present in the JSON are assigned.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalvaDor.MessageContracts.Features.Forms;

namespace Octopus.Core.Serialization
{
    class ControlConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Uses the short type name, because ReadJson rebuilds the full name by prefixing
            // Control's namespace.
            var controlTypeName = value.GetType().Name;

            writer.WriteStartObject();

            writer.WritePropertyName("Type");
            writer.WriteValue(controlTypeName);

            foreach (var prop in value.GetType().GetProperties(BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance))
            {
                writer.WritePropertyName(prop.Name);
                serializer.Serialize(writer, prop.GetValue(value, null));
            }

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jo = JObject.Load(reader);

            var typeName = jo.GetValue("Type").ToObject<string>();

            var t = typeof(Control).Namespace + "." + typeName;
            var controlType = typeof(Control).Assembly.GetType(t);

            // Single() throws unless the control type has exactly one public instance constructor.
            var ctor = controlType.GetConstructors(BindingFlags.Public | BindingFlags.Instance).Single();

            // A parameter named "label" reads the "Label" property. When that property is absent,
            // the argument is null for reference types or the type's default value, such as 0 for
            // int.
            var ctorParameters = from p in ctor.GetParameters()
                let name = char.ToUpper(p.Name[0]) + p.Name.Substring(1)
                let jToken = jo.GetValue(name)
                select jToken == null ? GetDefault(p.ParameterType) : jToken.ToObject(p.ParameterType, serializer);

            var instance = ctor.Invoke(ctorParameters.ToArray());

            foreach (var prop in controlType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
            {
                var setValue = jo.GetValue(prop.Name);
                if (setValue != null) prop.SetValue(instance, setValue.ToObject(prop.PropertyType, serializer), null);
            }

            return instance;
        }

        public static object GetDefault(Type t)
        {
            return !t.IsValueType ? null : Activator.CreateInstance(t);
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(Control).IsAssignableFrom(objectType);
        }
    }
}
