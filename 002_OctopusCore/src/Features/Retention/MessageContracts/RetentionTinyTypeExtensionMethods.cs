/*
 * Turns a case-insensitive string tiny type into an enum value. On failure it throws a
 * DomainException that lists every name of the target enum.
 */
using System;
using Octopus.Core.Model.Exceptions;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Retention.MessageContracts;

public static class RetentionTinyTypeExtensionMethods
{
    public static T ToEnum<T>(this CaseInsensitiveStringTinyType type)
        where T : struct, Enum
    {
        // Because of ignoreCase true, "days" parses to a member named Days. Enum.TryParse also
        // accepts numeric text.
        if (Enum.TryParse<T>(type.Value, true, out var result))
        {
            return result;
        }
        throw new DomainException("Please provide a valid value. [" + string.Join(", ", Enum.GetNames(typeof(T))) + "]");
    }
}
