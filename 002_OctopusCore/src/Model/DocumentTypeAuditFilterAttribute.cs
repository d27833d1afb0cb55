/*
 * Class-level attribute carrying a Key string and an Enabled flag; Enabled defaults to true when
 * not set.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Model
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentTypeAuditFilterAttribute : Attribute
    {
        public string Key { get; set; }
        public bool Enabled { get; set; } = true;
    }
}
