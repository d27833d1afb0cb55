using System;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.Features.Kubernetes;

/// <summary>
/// Reads the properties of a service message for the Kubernetes and Argo CD mappers: a required
/// property must be there (and, unless empty values are allowed, hold a value); an optional one may be absent.
/// </summary>
public static class ScriptOutputActionPropertyExtensionMethods
{
    public static string GetRequiredProperty(this ScriptOutputAction scriptOutput, string propertyName)
    {
        if (!scriptOutput.ContainsPropertyWithValue(propertyName))
            throw new ArgumentException($"Invalid {scriptOutput.Name} service message: the property '{propertyName}' is required");

        return scriptOutput.Properties[propertyName];
    }

    public static string GetRequiredPropertyAllowEmpty(this ScriptOutputAction scriptOutput, string propertyName)
    {
        if (!scriptOutput.Properties.TryGetValue(propertyName, out var value) || value == null)
            throw new ArgumentException($"Invalid {scriptOutput.Name} service message: the property '{propertyName}' is required");

        return value;
    }

    public static string? GetOptionalProperty(this ScriptOutputAction scriptOutput, string propertyName)
        => scriptOutput.Properties.TryGetValue(propertyName, out var value) ? value : null;
}
