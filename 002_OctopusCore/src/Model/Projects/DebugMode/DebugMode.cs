/*
 * Debug level of none, log or debug; None is the zero value.
 */
namespace Octopus.Core.Model.Projects.DebugMode
{
    public enum DebugMode
    {
        None,
        Log,
        Debug
    }
}
