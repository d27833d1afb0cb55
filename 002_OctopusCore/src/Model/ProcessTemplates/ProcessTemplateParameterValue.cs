/*
 * Holds one process template parameter value as its text, variable type and scope, which default
 * to an empty string, the String type and a new scope specification.
 */
using Octopus.TinyTypes;
using System;
using System.Linq.Expressions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.Equatable;
using Octopus.Variables;

namespace Octopus.Core.Model.ProcessTemplates;

[GenerateIEquatable]
public partial class ProcessTemplateParameterValue
{
    public string Value { get; set; } = string.Empty;
    public VariableType Type { get; set; } = VariableType.String;
    public ScopeSpecification Scope { get; set; } = new();
    
    /// <summary>
    /// Assigns each argument without checks, so a null value or scope replaces the default.
    /// </summary>
    public ProcessTemplateParameterValue(string value, VariableType type, ScopeSpecification scope)
    {
        Value = value;
        Type = type;
        Scope = scope;
    }
    
    /// <summary>
    /// Leaves every property at its initializer default.
    /// </summary>
    public ProcessTemplateParameterValue()
    {
    }
}
