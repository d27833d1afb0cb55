// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>
    /// The language a script is written in; steps keep it in their variables by name.
    /// </summary>
    public enum ScriptSyntax
    {
        PowerShell,
        CSharp,
        Bash,
        FSharp
    }
}
