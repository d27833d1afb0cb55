/*
 * Declares a marker attribute with no members that can be applied only to properties.
 */
using System;

namespace Octopus.Core.Model
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ExportSkippedAttribute : Attribute
    {
        public ExportSkippedAttribute()
        {
        }
    }
}
