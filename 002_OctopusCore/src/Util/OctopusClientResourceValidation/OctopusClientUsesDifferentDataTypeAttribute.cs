/*
 * Marks a property with two required strings, a data type name and a reason, which the constructor
 * stores in read-only properties for later reading.
 */
using System;

namespace Octopus.Core.Util.OctopusClientResourceValidation;

[AttributeUsage(AttributeTargets.Property)]
public class OctopusClientUsesDifferentDataTypeAttribute : Attribute
{
    public OctopusClientUsesDifferentDataTypeAttribute(string dataTypeUsedByOctopusClients, string reason)
    {
        DataTypeUsedByOctopusClients = dataTypeUsedByOctopusClients;
        Reason = reason;
    }

    public string DataTypeUsedByOctopusClients { get; }
    public string Reason { get; }
}
