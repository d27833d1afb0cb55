/*
 * Keeps action- and target-scoped variables in an immutable dictionary that implements the Sashimi
 * variables contract.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octostache;

namespace Octopus.Core.Model.Variables;

public class ActionAndTargetScopedVariables : ImmutableVariableDictionary, IActionAndTargetScopedVariables
{
    public ActionAndTargetScopedVariables(VariableDictionary variables)
        : base(variables)
    {
    }
}
