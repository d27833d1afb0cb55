// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using Octostache;

namespace Octopus.Variables
{
    public static class VariableDeclarationExtensionMethods
    {
        /// <summary>
        /// Each declaration's name and value, in order, in a dictionary that can evaluate them;
        /// when names repeat the later declaration wins. Scopes are not looked at: the declarations
        /// are taken as already chosen for their target.
        /// </summary>
        public static VariableDictionary ToVariableDictionary(this IEnumerable<VariableDeclaration> variables)
        {
            var dictionary = new VariableDictionary();
            foreach (var variable in variables)
                dictionary.Set(variable.Name, variable.Value);
            return dictionary;
        }
    }
}
