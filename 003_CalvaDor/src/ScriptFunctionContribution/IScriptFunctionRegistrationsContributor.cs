/*
 * Contract for contributors that each supply one variable declaration.
 */
using Octopus.Variables;

namespace CalvaDor.ScriptFunctionContribution;

public interface IScriptFunctionRegistrationsContributor
{
    VariableDeclaration GetVariable();
}
