using System.Collections.Generic;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Manifest
{
    public static class VariableCollectionExpansionExtensionMethods
    {
        /// <summary>
        /// Each variable of a type an expander (a certificate or an account) expands, whose value is
        /// that expander's id, adds the variables it expands to; all are added after every variable
        /// has been visited, so the added ones are not expanded again.
        /// </summary>
        public static void ExpandTypedVariables(this VariableCollection variables, IEnumerable<IExpandVariables> variableExpanders)
        {
            var newVariables = new List<VariableDeclaration>();
            foreach (var variable in variables)
            {
                foreach (var expander in variableExpanders)
                {
                    if (expander.ExpandsVariableType(variable.Type) && expander.CanExpand(variable.Value))
                    {
                        newVariables.AddRange(expander.ExpandVariable(variable));
                    }
                }
            }

            variables.AddRange(newVariables);
        }
    }
}
