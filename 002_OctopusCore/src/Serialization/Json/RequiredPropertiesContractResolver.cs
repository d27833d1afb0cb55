/*
 * Tightens Newtonsoft object contracts so that any value-type property carrying a DataAnnotations
 * [Required] attribute must appear in the JSON. Without this, an absent number or bool would
 * quietly deserialize as zero or false.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;

namespace Octopus.Core.Serialization.Json;
//Ensure that required properties are actually required.
public class RequiredPropertiesContractResolver : DefaultContractResolver
{
    protected override JsonObjectContract CreateObjectContract(Type objectType)
    {
        var contract = base.CreateObjectContract(objectType);

        foreach (var contractProp in contract.Properties)
        {
            // Both tests must pass. A reference-type property with [Required] keeps its default
            // Required setting.
            if (IsValueTypeProperty(contractProp) && PropertyRequiresPresenceInJson(contractProp))
            {
                // With Always, Newtonsoft fails deserialization when the property is missing or
                // null.
                contractProp.Required = Required.Always;
            }
        }

        return contract;
    }

    internal static bool PropertyRequiresPresenceInJson(JsonProperty contractProperty)
    {
        var attributeProvider = contractProperty.AttributeProvider;
        if (attributeProvider == null)
            return false;

        // The lookup includes inherited attributes, so a [Required] on an overridden base property
        // also counts. With no attribute provider, the property is treated as not required.
        return attributeProvider
            .GetAttributes(typeof(RequiredAttribute), inherit: true)
            .Any();
    }

    internal static bool IsValueTypeProperty(JsonProperty contractProperty)
    {
        // Nullable<T> is a value type, so a [Required] int? is also made Always and then cannot be
        // null in the JSON.
        return contractProperty.PropertyType != null && contractProperty.PropertyType.IsValueType;
    }
}
