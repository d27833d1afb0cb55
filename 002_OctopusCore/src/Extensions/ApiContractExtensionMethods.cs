using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Extensions;

/// <summary>
/// Helpers that inspect message contract types through reflection.
/// </summary>
public static class ApiContractExtensionMethods
{
    /// <summary>
    /// Returns whether the supplied property info is declared as {payloadType} or has a Required or Optional Attribute
    /// </summary>
    /// <remarks>
    /// Uses this as a mechanism to determine whether a property needs to live in the body of a POST request
    /// For instance if the route variables are a shortened version of a complex property.
    /// </remarks>
    public static bool IsPayloadProperty(this System.Reflection.PropertyInfo propertyInfo, Type payloadType)
    {
        // Properties declared directly on the payload type always count; inherited ones need a
        // Required or Optional attribute.
        if (propertyInfo.DeclaringType == payloadType)
        {
            return true;
        }

        var attributes = propertyInfo.GetCustomAttributes().ToArray();
        if (attributes.OfType<RequiredAttribute>().Any())
        {
            return true;
        }

        return attributes.OfType<OptionalAttribute>().Any();
    }
}
