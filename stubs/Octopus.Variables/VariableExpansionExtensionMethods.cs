// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    public static class VariableExpansionExtensionMethods
    {
        /// <summary>
        /// Adds, for each variable whose type an expander handles and whose value is that expander's
        /// id, the variables the expander makes of it (one per property). Expanders run in the order
        /// given, each over the collection as the earlier ones left it.
        /// </summary>
        public static void ExpandTypedVariables(this VariableCollection variables, IEnumerable<IExpandVariables> expanders)
        {
            foreach (var expander in expanders)
            {
                var expanded = variables
                    .Where(v => expander.ExpandsVariableType(v.Type) && expander.CanExpand(v.Value))
                    .SelectMany(expander.ExpandVariable)
                    .ToList();
                variables.AddRange(expanded);
            }
        }
    }
}
