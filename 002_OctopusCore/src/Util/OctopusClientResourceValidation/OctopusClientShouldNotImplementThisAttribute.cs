/*
 * Marks a class or property with a required reason string, which the constructor stores in the
 * read-only Reason property.
 */
using System;

namespace Octopus.Core.Util.OctopusClientResourceValidation;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public class OctopusClientShouldNotImplementThisAttribute : Attribute
{
    public OctopusClientShouldNotImplementThisAttribute(string reason)
    {
        Reason = reason;
    }

    public string Reason { get; }
}
