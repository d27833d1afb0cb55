/*
 * Holds a task's output, either as a parsed activity tree or as plain text.
 */
using Octopus.Shared.Activities;

namespace Octopus.Portal.ViewModels.Tasks
{
    public class TaskOutputModel
    {
        public ActivityElement ActivityLog { get; set; }

        public string PlainTextLog { get; set; }
    }
}
