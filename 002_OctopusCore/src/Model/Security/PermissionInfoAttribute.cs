/*
 * Describes a permission type with display text: its noun, verb, description and when to use it.
 */
using System;

namespace Octopus.Core.Model.Security
{
    public class PermissionInfoAttribute : Attribute
    {
        public string Noun { get; set; }
        public string Verb { get; set; }
        public string Description { get; set; }
        public string UseWhen { get; set; }
    }
}
