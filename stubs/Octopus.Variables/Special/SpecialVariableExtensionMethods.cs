// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables.Special
{
    public static class SpecialVariableExtensionMethods
    {
        /// <summary>True when one of the well-known variables has this name (names compare ignoring case, as variable names do).</summary>
        public static bool Contains(this IEnumerable<SpecialVariable> variables, string name)
            => variables.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
