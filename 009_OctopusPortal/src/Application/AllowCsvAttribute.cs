/*
 * A marker attribute with no data, which can be placed at most once on a property and is inherited
 * by overriding properties.
 */
using System;

namespace Octopus.Portal.Application
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class AllowCsvAttribute : Attribute
    {
        public AllowCsvAttribute()
        {
        }
    }
}
