// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using System.Reflection;

namespace Octopus.Variables.Special
{
    /// <summary>
    /// Reads the well-known variable names out of <see cref="SpecialVariables"/> and its nested
    /// classes, once, in declaration order.
    /// </summary>
    public class SpecialVariableCollector
    {
        readonly Lazy<IReadOnlyList<(Type DeclaringType, SpecialVariable Variable)>> variables = new(() => Collect(typeof(SpecialVariables)).ToList());

        /// <summary>Every current name followed by every deprecated alias.</summary>
        public IEnumerable<string> GetAllSpecialVariableNamesIncludingDeprecatedAliases()
            => variables.Value.Select(v => v.Variable.Name)
                .Concat(variables.Value.SelectMany(v => v.Variable.DeprecatedAliases))
                .Distinct(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<SpecialVariable> GetVariablesWithDeprecatedAliases()
            => variables.Value.Select(v => v.Variable).Where(v => v.DeprecatedAliases.Count > 0);

        /// <summary>
        /// The names offered for binding, in catalogue order. Process template names are offered
        /// only when blueprints (process templates) are enabled.
        /// </summary>
        public List<string> GetSpecialVariablesForBinding(bool isBlueprintsEnabled = false)
            => variables.Value
                .Where(v => isBlueprintsEnabled || v.DeclaringType != typeof(SpecialVariables.Action.ProcessTemplate))
                .Select(v => v.Variable.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        internal static IEnumerable<SpecialVariable> VariablesDeclaredIn(Type type)
            => type.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(SpecialVariable)
                            || (f.IsLiteral && f.FieldType == typeof(string) && f.IsDefined(typeof(VariableNameAttribute), false)))
                .Select(f => f.FieldType == typeof(SpecialVariable)
                    ? (SpecialVariable)f.GetValue(null)!
                    : new SpecialVariable((string)f.GetRawConstantValue()!));

        static IEnumerable<(Type, SpecialVariable)> Collect(Type type)
        {
            foreach (var variable in VariablesDeclaredIn(type))
                yield return (type, variable);
            foreach (var nested in type.GetNestedTypes(BindingFlags.Public))
            foreach (var item in Collect(nested))
                yield return item;
        }
    }
}
