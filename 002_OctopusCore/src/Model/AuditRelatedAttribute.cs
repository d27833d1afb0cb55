/*
 * Marker attribute with no members that can only be placed on properties.
 */
using System;

namespace Octopus.Core.Model
{
    [AttributeUsage(AttributeTargets.Property)]
    public class AuditRelatedAttribute : Attribute
    {
    }
}
