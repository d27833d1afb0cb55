/*
 * Holds a parameter value with its variable type and scope, and supports generated equality. The
 * parameterless constructor leaves it as an empty unscoped string.
 */
using System;
using Octopus.Core.Validation;
using Octopus.Data.Model.Equatable;
using Octopus.Variables;

namespace Octopus.Core.Model.ProcessTemplates
{
    [GenerateIEquatable]
    public partial class TemplateParameterValue
    {
        public PropertyValue Value { get; set; } = new PropertyValue("");
        public VariableType Type { get; set; } = VariableType.String;
        public ScopeSpecification Scope { get; set; } = new ScopeSpecification();
        public TemplateParameterValue(PropertyValue value, VariableType type, ScopeSpecification scope)
        {
            Value = value;
            Type = type;
            Scope = scope;
        }

        public TemplateParameterValue()
        {
        }

        /// <summary>
        /// Not set by either constructor, so it stays null unless assigned.
        /// </summary>
        public Guid? OclIdentifier { get; set; }
    }
}
