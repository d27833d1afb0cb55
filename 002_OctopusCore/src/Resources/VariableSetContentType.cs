/*
 * Says whether a variable set holds variables or a script module.
 */
namespace Octopus.Core.Resources
{
    public enum VariableSetContentType
    {
        Variables,
        ScriptModule
    }
}
