// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using Octostache;

namespace Octopus.Variables
{
    /// <summary>A snapshot of variables that cannot be changed through this type.</summary>
    public class ReadOnlyVariableCollection : IReadOnlyCollection<VariableDeclaration>
    {
        readonly VariableCollection variables;

        /// <summary>A collection with no variables; being read-only, one instance serves every caller.</summary>
        public static ReadOnlyVariableCollection Empty { get; } = new();

        public ReadOnlyVariableCollection() : this(Array.Empty<VariableDeclaration>())
        {
        }

        public ReadOnlyVariableCollection(IEnumerable<VariableDeclaration> variables)
        {
            this.variables = new VariableCollection(variables);
        }

        public int Count => variables.Count;

        public string[] GetSensitiveValues() => variables.GetSensitiveValues();
        public VariableDictionary ToDictionary() => variables.ToDictionary();
        public VariableDictionary ToDictionary(ScopeScenario scenario, BaseTagTesterFactory tagTesterFactory) => variables.ToDictionary(scenario, tagTesterFactory);

        /// <summary>The variables that apply in the scenario, as a new collection.</summary>
        public VariableCollection Select(ScopeScenario scopeScenario) => variables.Select(scopeScenario);

        public IReadOnlyList<string> GetUserVariableNamesThatOverrideNonUserActionVariables(ScopeScenario scopeScenario) => variables.GetUserVariableNamesThatOverrideNonUserActionVariables(scopeScenario);

        /// <summary>A changeable copy.</summary>
        public VariableCollection ToVariableCollection() => new(variables);

        public IEnumerator<VariableDeclaration> GetEnumerator() => variables.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
