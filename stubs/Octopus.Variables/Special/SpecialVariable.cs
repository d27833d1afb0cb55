// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables.Special
{
    /// <summary>
    /// One well-known variable name. It stands wherever the program wants the name as a string
    /// (dictionary keys, comparisons, interpolation) and also carries the older names it replaced.
    /// </summary>
    public sealed class SpecialVariable
    {
        public SpecialVariable(string name, params string[] deprecatedAliases)
        {
            Name = name;
            DeprecatedAliases = deprecatedAliases;
        }

        public string Name { get; }

        public IReadOnlyList<string> DeprecatedAliases { get; }

        /// <summary>The name as a template expression, e.g. "#{Octopus.Version.LastMajor}".</summary>
        public string EnclosedInVariableBraces => "#{" + Name + "}";

        public static implicit operator string(SpecialVariable variable) => variable.Name;

        public override string ToString() => Name;
    }
}

namespace Octopus.Variables.Special
{
    /// <summary>Marks a constant of <see cref="SpecialVariables"/> that is a variable's name (not an option value), so the collector lists it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class VariableNameAttribute : Attribute
    {
    }
}
