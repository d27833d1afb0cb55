// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>
    /// Something a variable of a given type can refer to (a certificate, an account) and that turns
    /// such a variable into one variable for each of its properties.
    /// </summary>
    public interface IExpandVariables
    {
        bool ExpandsVariableType(VariableType variableType);

        /// <summary>True when the referenced id is this one.</summary>
        bool CanExpand(string referencedEntityId);

        /// <summary>The property names that expansion adds after the variable's name, and whether each is sensitive.</summary>
        IReadOnlyList<(string name, bool isSensitive)> GetVariableReferencePropertiesToExpand(VariableType variableType);

        IEnumerable<VariableDeclaration> ExpandVariable(VariableDeclaration variableDeclaration);
    }
}
