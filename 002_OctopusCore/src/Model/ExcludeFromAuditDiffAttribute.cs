/*
 * Marker attribute for properties; Certificate applies it to DataVersion.
 */
using System;

namespace Octopus.Core.Model
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ExcludeFromAuditDiffAttribute: Attribute
    {
    }
}
