/*
 * Expands one variable declaration into a sequence of declarations when CanExpandVariable allows
 * it.
 */
using System.Collections.Generic;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables
{
    public interface IExpandVariables
    {
        bool CanExpandVariable(VariableDeclaration variable);
        IEnumerable<VariableDeclaration> ExpandVariable(VariableDeclaration variable);
    }
}
