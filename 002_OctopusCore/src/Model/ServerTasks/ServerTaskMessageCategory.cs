/*
 * Severity of a task message: information, success, warning or error.
 */
namespace Octopus.Core.Model.ServerTasks
{
    public enum ServerTaskMessageCategory
    {
        Information,
        Success,
        Warning,
        Error
    }
}
