/*
 * Describes one variable: its name, value, description, scope, prompt settings, type, and editable
 * and sensitive flags.
 */
using System;
using Octopus.Core.Util.OctopusClientResourceValidation;
using Octopus.Variables;

namespace Octopus.Core.Resources;

public class VariableResource
{
    public VariableResource()
    {
        // Every new instance gets a fresh GUID string as Id and an empty scope, even before
        // deserialization sets either one.
        Id = Guid.NewGuid().ToString();
        Scope = new ScopeSpecification();
    }

    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Value { get; set; }
    public string? Description { get; set; }
    public ScopeSpecification? Scope { get; set; }
    public bool IsEditable { get; set; }
    /// <summary>
    /// null! only silences the nullable warning. Prompt starts null until it is assigned.
    /// </summary>
    public VariablePromptOptions Prompt { get; set; } = null!;

    [OctopusClientUsesDifferentDataType(
        "VariableType", "This is a typed string while the client still uses an enum with the same name for backward compatibility")]
    public VariableType Type { get; set; }

    public bool IsSensitive { get; set; }
}
