// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>
    /// The language a script is written in. Callers store and parse it by member name.
    /// </summary>
    public enum ScriptSyntax
    {
        PowerShell,
        CSharp,
        Bash,
        FSharp,
    }
}
