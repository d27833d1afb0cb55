/*
 * Returns a value for a prompted variable declaration; the result may be null.
 */
using Octopus.Variables;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy;

public interface IPromptedVariableValueProvider
{
    string? GetValue(VariableDeclaration promptedVariable);
}
