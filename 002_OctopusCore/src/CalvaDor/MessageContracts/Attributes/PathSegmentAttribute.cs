/*
 * Marker attribute for properties, carrying no data; inherited, one per property.
 */
using System;

namespace CalvaDor.MessageContracts.Attributes
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class PathSegmentAttribute : Attribute
    {
    }
}
