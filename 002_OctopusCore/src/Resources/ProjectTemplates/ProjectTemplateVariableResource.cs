/*
 * A template variable with defaults applied at construction: a fresh GUID string as Id, an empty
 * name, String type and an empty scope. Value and Description start null.
 */
using System;
using Octopus.Variables;

namespace Octopus.Core.Resources.ProjectTemplates
{
    public class ProjectTemplateVariableResource
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = string.Empty;
        public VariableType Type { get; set; } = VariableType.String;
        public ScopeSpecification Scope { get; set; } = new();
        public string Value { get; set; }
        public string Description { get; set; }
    }
}
