/*
 * Helpers over Json.NET property metadata that reach the reflected property behind it to read
 * attributes. IsRequired and HasAttribute both rely on PropertyInfo.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Octopus.Core.Resources.Swagger
{
    public static class JsonExtensions
    {
        public static bool IsRequired(this JsonProperty jsonProperty)
        {
            // Required.AllowNull counts as required too: the member must be present even though
            // its value may be null.
            return jsonProperty.Required == Required.AllowNull
                   || jsonProperty.Required == Required.Always
                   || jsonProperty.HasAttribute<RequiredAttribute>();
        }

        public static bool HasAttribute<T>(this JsonProperty jsonProperty) where T : Attribute
        {
            var propertyInfo = jsonProperty.PropertyInfo();
            return propertyInfo != null && propertyInfo.GetCustomAttribute<T>() != null;
        }

        public static PropertyInfo PropertyInfo(this JsonProperty jsonProperty)
        {
            if (jsonProperty.UnderlyingName == null)
                return null;

            // The lookup needs both the name and the property type to match; a member that is not
            // a property yields null.
            return jsonProperty.DeclaringType.GetProperty(jsonProperty.UnderlyingName, jsonProperty.PropertyType);
        }
    }
}
