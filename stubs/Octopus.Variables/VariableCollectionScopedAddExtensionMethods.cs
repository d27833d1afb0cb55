// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    public static class VariableCollectionScopedAddExtensionMethods
    {
        /// <summary>
        /// Adds a plain (not sensitive) variable that only matches where the scope does.
        /// </summary>
        public static void Add(this VariableCollection variables, string name, string value, ScopeSpecification scope)
        {
            variables.Add(new VariableDeclaration(name, value, false, scope));
        }
    }
}
