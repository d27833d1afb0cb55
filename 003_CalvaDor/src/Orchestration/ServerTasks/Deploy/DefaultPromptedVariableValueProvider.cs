/*
 * Gives a prompted variable the value already set on its own declaration, which may be null.
 */
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class DefaultPromptedVariableValueProvider : IPromptedVariableValueProvider
{
    public string? GetValue(VariableDeclaration promptedVariable)
    {
        return promptedVariable.Value;
    }
}
