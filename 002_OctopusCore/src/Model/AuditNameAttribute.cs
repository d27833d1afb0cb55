/*
 * Attribute for classes that records one name string, set when the attribute is constructed.
 */
using System;

namespace Octopus.Core.Model
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AuditNameAttribute : Attribute
    {
        public AuditNameAttribute(string name)
        {
            Name = name;
        }
        
        public string Name { get; }
    }
}
