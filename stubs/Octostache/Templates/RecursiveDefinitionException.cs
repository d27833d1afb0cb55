// Stand-in for the Octostache library (outside code that no registry here serves): written from this program's calls.
namespace Octostache.Templates;

/// <summary>Thrown when a variable's value refers back to itself while being evaluated.</summary>
public class RecursiveDefinitionException : InvalidOperationException
{
    public RecursiveDefinitionException(string variableName)
        : base($"An attempt to parse the variable '{variableName}' caused a recursive definition: its value refers back to itself.")
    {
        VariableName = variableName;
    }

    public string VariableName { get; }
}
