/*
 * Marker attribute for classes; it has no members or data.
 */
using System;

namespace Octopus.Core.Model
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DetailsNotAuditedAttribute : Attribute
    {
    }
}
